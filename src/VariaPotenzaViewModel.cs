/*
 * Backs a form that requests a power change on a contract, binding contact fields, a phase choice,
 * three time-slot flags and front and back photos of an identity document. The constructor
 * registers the commands and pre-fills the contact fields from DataManager. Each choose command
 * captures a camera photo through TakePhoto and keeps two things: the raw bytes, which are
 * uploaded, and an ImageSource, which is only shown as a preview. Save validates the fields in a
 * fixed order and stops at the first failure with an alert, then base64-encodes both photos and
 * sends everything through Services. All three commands check and set the shared IsBusy flag, so
 * only one runs at a time.
 */
namespace LanneRex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Plugin.Media;
    using Plugin.Permissions;
    using Xamarin.Forms;

    public class VariaPotenzaViewModel : BaseViewModel
    {
        private GenericPickerObject selectedFase;
        private string potenzaRichiesta;
        private string telefono;
        private string cellulare;
        private string email;
        private bool ottoDodici;
        private bool dodiciQuattordici;
        private bool quattordiciDiciotto;
        /// <summary>
        /// Raw bytes of the front photo. Save requires this to be non-null and encodes it, while
        /// fronteImage holds only the preview.
        /// </summary>
        private byte[] _fronteImage;
        private byte[] _retroImage;
        private ImageSource fronteImage;
        private ImageSource retroImage;
        private bool isLoadingFile;

        /// <summary>
        /// Commands are fetched by name from the base registry, so each string here must match the
        /// nameof key used with AddCommand in the constructor.
        /// </summary>
        public ICommand ChooseFileFronteCommand => GetCommand("ChooseFileFronteCommand");
        public ICommand ChooseFileRetroCommand => GetCommand("ChooseFileRetroCommand");
        public ICommand SaveCommand => GetCommand("SaveCommand");
        public Contratto Contratto { get; }
        public ObservableRangeCollection<GenericPickerObject> Fasi { get; } = new ObservableRangeCollection<GenericPickerObject>();
        /// <summary>
        /// Save sends this entry's Description, so it must be non-null at save time; the
        /// constructor selects the first phase.
        /// </summary>
        public GenericPickerObject SelectedFase
        {
            get { return this.selectedFase; }
            set
            {
                if (object.Equals(selectedFase, value))
                {
                    return;
                }

                this.selectedFase = value;
                OnPropertyChanged("SelectedFase");
            }
        }

        /// <summary>
        /// Holds the raw entry text. Save parses it with Italian culture, so the comma is the
        /// decimal separator.
        /// </summary>
        public string PotenzaRichiesta
        {
            get
            {
                return this.potenzaRichiesta;
            }

            set
            {
                // Ordinal comparison raises the change notification only when the text actually
                // differs, so re-setting the same value does not refresh bindings.
                if (string.Equals(this.potenzaRichiesta, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.potenzaRichiesta = value;
                OnPropertyChanged("PotenzaRichiesta");
            }
        }

        public string Telefono
        {
            get
            {
                return this.telefono;
            }

            set
            {
                if (string.Equals(this.telefono, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.telefono = value;
                OnPropertyChanged("Telefono");
            }
        }

        public string Cellulare
        {
            get
            {
                return this.cellulare;
            }

            set
            {
                if (string.Equals(this.cellulare, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.cellulare = value;
                OnPropertyChanged("Cellulare");
            }
        }

        public string Email
        {
            get
            {
                return this.email;
            }

            set
            {
                if (string.Equals(this.email, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.email = value;
                OnPropertyChanged("Email");
            }
        }

        /// <summary>
        /// The three time-slot flags are independent of each other; Save only requires that at
        /// least one of them is set.
        /// </summary>
        public bool OttoDodici
        {
            get { return this.ottoDodici; }
            set
            {
                if (this.ottoDodici == value)
                {
                    return;
                }

                this.ottoDodici = value;
                OnPropertyChanged("OttoDodici");
            }
        }

        public bool DodiciQuattordici
        {
            get { return this.dodiciQuattordici; }
            set
            {
                if (this.dodiciQuattordici == value)
                {
                    return;
                }

                this.dodiciQuattordici = value;
                OnPropertyChanged("DodiciQuattordici");
            }
        }

        public bool QuattordiciDiciotto
        {
            get { return this.quattordiciDiciotto; }
            set
            {
                if (this.quattordiciDiciotto == value)
                {
                    return;
                }

                this.quattordiciDiciotto = value;
                OnPropertyChanged("QuattordiciDiciotto");
            }
        }

        /// <summary>
        /// Preview only; it is set after _fronteImage, from the same captured file.
        /// </summary>
        public ImageSource FronteImage
        {
            get { return this.fronteImage; }
            private set
            {
                if (object.Equals(fronteImage, value))
                {
                    return;
                }

                this.fronteImage = value;
                OnPropertyChanged("FronteImage");
            }
        }

        public ImageSource RetroImage
        {
            get { return this.retroImage; }
            private set
            {
                if (object.Equals(retroImage, value))
                {
                    return;
                }

                this.retroImage = value;
                OnPropertyChanged("RetroImage");
            }
        }

        public bool IsLoadingFile
        {
            get { return this.isLoadingFile; }
            private set
            {
                if (this.isLoadingFile == value)
                {
                    return;
                }

                this.isLoadingFile = value;
                OnPropertyChanged("IsLoadingFile");
            }
        }

        /// <summary>
        /// The contact fields are assigned through their setters rather than the backing fields, so
        /// bound views receive the pre-filled values.
        /// </summary>
        public VariaPotenzaViewModel(Page page, Contratto contratto)
            : base(page)
        {
            this.Contratto = contratto;
            AddCommand(nameof(ChooseFileFronteCommand), new Command(async () => await this.ChooseFileFronte()));
            AddCommand(nameof(ChooseFileRetroCommand), new Command(async () => await this.ChooseFileRetro()));
            AddCommand(nameof(SaveCommand), new Command(async () => await this.Save()));
            Email = DataManager.Account.Email;
            Telefono = DataManager.UserProfile.Telefono;
            Cellulare = DataManager.UserProfile.Cellulare;
            // Code and Description are the same literal for each phase, so the text sent by Save
            // is one of these two strings.
            Fasi.AddRange(new[] { "monofase", "trifase" }.Select(x => new GenericPickerObject { Code = x, Description = x }));
            // First is safe here only because the line above has just filled Fasi.
            SelectedFase = Fasi.First();
        }

        private async Task ChooseFileFronte()
        {
            // Returns at once if another command is running, so a double tap cannot open the
            // camera twice.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                string file = await this.TakePhoto();

                // Null means there is no usable camera or the capture was cancelled; the finally
                // block still clears IsBusy.
                if (file == null)
                {
                    return;
                }

                // The bytes are read before the preview is set, so if reading fails, the preview
                // and the stored bytes stay on the previous photo.
                this._fronteImage = await File.ReadAllBytesAsync(file);
                FronteImage = ImageSource.FromFile(file);
            }
            catch (Plugin.Media.Abstractions.MediaPermissionException e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async result =>
                {
                    if (result)
                    {
                        await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                    }
                });
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Mirrors ChooseFileFronte but fills the back-side bytes and preview, so a change to one
        /// usually belongs in both.
        /// </summary>
        private async Task ChooseFileRetro()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                string file = await this.TakePhoto();

                if (file == null)
                {
                    return;
                }

                this._retroImage = await File.ReadAllBytesAsync(file);
                RetroImage = ImageSource.FromFile(file);
            }
            catch (Plugin.Media.Abstractions.MediaPermissionException e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async result =>
                {
                    if (result)
                    {
                        await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                    }
                });
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task<string> TakePhoto()
        {
            // Initialize is awaited before the availability flags are read.
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await App.DisplayAlert("Errore", "Nessuna fotocamera disponibile", "OK");
                return null;
            }

            // A new GUID file name gives each capture its own file in AppPhotos. Medium size and
            // quality 50 keep the bytes that Save later base64-encodes small.
            var mediaFile = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
            {
                Directory = "AppPhotos",
                Name = $"{Guid.NewGuid()}.jpg",
                PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                CompressionQuality = 50,
                SaveMetaData = true,
            });

            // A null media file, which happens when the capture is cancelled, becomes a null path;
            // the callers treat that as "no photo".
            return mediaFile?.Path;
        }

        private async Task Save()
        {
            // The busy check comes before validation, but IsBusy is set only after every check has
            // passed, so the validation alerts never hold the lock.
            if (IsBusy)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(PotenzaRichiesta))
            {
                await App.DisplayAlert("Specificare la potenza richiesta", string.Empty, "OK");
                return;
            }

            // AllowDecimalPoint with it-IT accepts "4,5" as 4.5. "4.5" fails because the dot is a
            // group separator and thousands are not allowed. A leading minus is also not allowed,
            // so "-3" fails here and shows the format alert.
            if (!double.TryParse(PotenzaRichiesta, NumberStyles.AllowDecimalPoint, new CultureInfo("it-IT"), out double potenza))
            {
                await App.DisplayAlert("Specificare un formato corretto, es. 4,5", string.Empty, "OK");
                return;
            }

            // Catches values that parse but are not positive, such as "0" or "0,0".
            if (potenza <= 0)
            {
                await App.DisplayAlert("Specificare un valore maggiore di 0", string.Empty, "OK");
                return;
            }

            // Only the mobile number and the email are required; Telefono may be left empty.
            if (string.IsNullOrWhiteSpace(Cellulare))
            {
                await App.DisplayAlert("Specificare il numero di cellulare", string.Empty, "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Email))
            {
                await App.DisplayAlert("Specificare un recapito email", string.Empty, "OK");
                return;
            }

            if (!this.OttoDodici && !this.DodiciQuattordici && !this.QuattordiciDiciotto)
            {
                await App.DisplayAlert("Selezionare almeno una fascia oraria per il contatto telefonico", string.Empty, "OK");
                return;
            }

            // Both sides must have been captured; a single photo is not enough to send the
            // request.
            if (this._fronteImage == null || this._retroImage == null)
            {
                await App.DisplayAlert("Allegare il proprio documento d'identità fronte/retro", string.Empty, "OK");
                return;
            }

            IsBusy = true;
            try
            {
                // Base64 makes the payload about four thirds the size of the photo bytes.
                var fronteData = Convert.ToBase64String(this._fronteImage);
                var retroData = Convert.ToBase64String(this._retroImage);
                // The phase is sent as the selected entry's Description, together with the
                // contract code, the parsed power and all three slot flags.
                await Services.SendVariaPotenzaAsync(DataManager.UserProfile.IdUtente, this.Contratto.CodiceContratto, potenza, this.SelectedFase.Description, Telefono, Cellulare, Email, OttoDodici, DodiciQuattordici, QuattordiciDiciotto, fronteData, retroData);
                await App.DisplayAlert("Richiesta di variazione potenza inviata con successo", string.Empty, "OK");
                // Navigation returns to the root only on success; after an exception the form
                // stays filled, so the user can retry.
                await Navigation.PopToRootAsync();
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                // Cleared on both success and failure, so the form is usable again after an error.
                IsBusy = false;
            }
        }
    }
}
