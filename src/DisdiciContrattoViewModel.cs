/*
 * Collects a contract cancellation request: contact and address fields, three phone-contact
 * time-slot flags, and front and back photos of an identity document, all sent in a single
 * Services call. Each photo is taken with the Media plugin, read into a byte array for upload, and
 * shown through a file-backed ImageSource; Save checks and sends the byte arrays, not the
 * previews. ChooseFileFronte, ChooseFileRetro and Save share IsBusy, so a tap during another of
 * these operations returns at once. Save validates fields in a fixed order and stops at the first
 * failure with its own alert, then base64-encodes both photos, submits them and returns to the
 * navigation root.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class DisdiciContrattoViewModel : BaseViewModel
    {
        /// <summary>
        /// Raw bytes of the front photo as read from disk. It is null until a photo is taken, and
        /// Save refuses to send while this or _retroImage is null.
        /// </summary>
        private byte[] _fronteImage;

        /// <summary>
        /// Raw bytes of the back photo, filled the same way as _fronteImage and checked by Save
        /// together with it.
        /// </summary>
        private byte[] _retroImage;

        /// <summary>
        /// Initialised to the current moment in the constructor, including the time of day.
        /// </summary>
        private DateTime _dataDisdetta;

        private string _nominativo;

        private string _indirizzo;

        private string _civico;

        private string _localita;

        private string _comune;

        private string _cap;

        private string _telefono;

        private string _cellulare;

        private string _email;

        /// <summary>
        /// Phone-contact slot flags; Save requires at least one of the three to be true.
        /// </summary>
        private bool _ottoDodici;

        private bool _dodiciQuattordici;

        private bool _quattordiciDiciotto;

        /// <summary>
        /// Preview of the front photo, built from the same file path whose bytes go into
        /// _fronteImage.
        /// </summary>
        private ImageSource _fronteImageSource;

        private ImageSource _retroImageSource;

        private bool _isLoadingFile;
        public ICommand ChooseFileFronteCommand
        {
            get
            {
                return GetCommand("ChooseFileFronteCommand");
            }
        }

        public ICommand ChooseFileRetroCommand
        {
            get
            {
                return GetCommand("ChooseFileRetroCommand");
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                return GetCommand("SaveCommand");
            }
        }

        /// <summary>
        /// The contract being cancelled; Save sends only its CodiceContratto.
        /// </summary>
        public Contratto Contratto { get; }

        public DateTime DataDisdetta
        {
            get
            {
                return this._dataDisdetta;
            }
            set
            {
                // DateTime.Equals compares ticks only, so a value with the same ticks but a
                // different Kind counts as unchanged and raises no notification.
                if (DateTime.Equals(this._dataDisdetta, value))
                {
                    return;
                }
                this._dataDisdetta = value;
                OnPropertyChanged("DataDisdetta");
            }
        }

        public string Nominativo
        {
            get
            {
                return this._nominativo;
            }
            set
            {
                // Ordinal comparison treats any change of case or spacing as a change, and null
                // differs from an empty string, so either of these raises a notification.
                if (string.Equals(this._nominativo, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._nominativo = value;
                OnPropertyChanged("Nominativo");
            }
        }

        public string Indirizzo
        {
            get
            {
                return this._indirizzo;
            }
            set
            {
                if (string.Equals(this._indirizzo, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._indirizzo = value;
                OnPropertyChanged("Indirizzo");
            }
        }

        public string Civico
        {
            get
            {
                return this._civico;
            }
            set
            {
                if (string.Equals(this._civico, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._civico = value;
                OnPropertyChanged("Civico");
            }
        }

        public string Localita
        {
            get
            {
                return this._localita;
            }
            set
            {
                if (string.Equals(this._localita, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._localita = value;
                OnPropertyChanged("Localita");
            }
        }

        public string Comune
        {
            get
            {
                return this._comune;
            }
            set
            {
                if (string.Equals(this._comune, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._comune = value;
                OnPropertyChanged("Comune");
            }
        }

        public string Cap
        {
            get
            {
                return this._cap;
            }
            set
            {
                if (string.Equals(this._cap, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._cap = value;
                OnPropertyChanged("Cap");
            }
        }

        public string Telefono
        {
            get
            {
                return this._telefono;
            }
            set
            {
                if (string.Equals(this._telefono, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._telefono = value;
                OnPropertyChanged("Telefono");
            }
        }

        public string Cellulare
        {
            get
            {
                return this._cellulare;
            }
            set
            {
                if (string.Equals(this._cellulare, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._cellulare = value;
                OnPropertyChanged("Cellulare");
            }
        }

        public string Email
        {
            get
            {
                return this._email;
            }
            set
            {
                if (string.Equals(this._email, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._email = value;
                OnPropertyChanged("Email");
            }
        }

        public bool OttoDodici
        {
            get
            {
                return this._ottoDodici;
            }
            set
            {
                if (this._ottoDodici == value)
                {
                    return;
                }
                this._ottoDodici = value;
                OnPropertyChanged("OttoDodici");
            }
        }

        public bool DodiciQuattordici
        {
            get
            {
                return this._dodiciQuattordici;
            }
            set
            {
                if (this._dodiciQuattordici == value)
                {
                    return;
                }
                this._dodiciQuattordici = value;
                OnPropertyChanged("DodiciQuattordici");
            }
        }

        public bool QuattordiciDiciotto
        {
            get
            {
                return this._quattordiciDiciotto;
            }
            set
            {
                if (this._quattordiciDiciotto == value)
                {
                    return;
                }
                this._quattordiciDiciotto = value;
                OnPropertyChanged("QuattordiciDiciotto");
            }
        }

        /// <summary>
        /// The setter is private, so only ChooseFileFronte replaces the preview.
        /// </summary>
        public ImageSource FronteImage
        {
            get
            {
                return this._fronteImageSource;
            }
            private set
            {
                if (object.Equals(this._fronteImageSource, value))
                {
                    return;
                }
                this._fronteImageSource = value;
                OnPropertyChanged("FronteImage");
            }
        }

        /// <summary>
        /// The setter is private, so only ChooseFileRetro replaces the preview.
        /// </summary>
        public ImageSource RetroImage
        {
            get
            {
                return this._retroImageSource;
            }
            private set
            {
                if (object.Equals(this._retroImageSource, value))
                {
                    return;
                }
                this._retroImageSource = value;
                OnPropertyChanged("RetroImage");
            }
        }

        public bool IsLoadingFile
        {
            get
            {
                return this._isLoadingFile;
            }
            private set
            {
                if (this._isLoadingFile == value)
                {
                    return;
                }
                this._isLoadingFile = value;
                OnPropertyChanged("IsLoadingFile");
            }
        }

        public DisdiciContrattoViewModel(Page page, Contratto contratto) : base(page)
        {
            this.Contratto = contratto;
            // The file and save commands take no parameter; they act on this view model's own
            // fields.
            AddCommand("ChooseFileFronteCommand", new Command(async delegate ()
            {
                await this.ChooseFileFronte();
            }));
            AddCommand("ChooseFileRetroCommand", new Command(async delegate ()
            {
                await this.ChooseFileRetro();
            }));
            AddCommand("SaveCommand", new Command(async delegate ()
            {
                await this.Save();
            }));
            // Email is prefilled from the account and may be edited, and Save still rejects a
            // blank value.
            Email = DataManager.Account.Email;
            DataDisdetta = DateTime.Now;
        }

        private async Task ChooseFileFronte()
        {
            // The IsBusy guard is shared with ChooseFileRetro and Save, so only one of the three
            // runs at a time.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                // TakePhoto returns null when no camera is usable or no file comes back. The
                // method then returns, and finally still clears IsBusy.
                string filepath = await TakePhoto();
                if (filepath == null)
                {
                    return;
                }
                // The bytes are read before the preview is set, so if reading fails, both the byte
                // array and the preview keep the previous photo.
                _fronteImage = await System.IO.File.ReadAllBytesAsync(filepath);
                FronteImage = ImageSource.FromFile(filepath);
            }
            catch (Plugin.Media.Abstractions.MediaPermissionException e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async delegate (bool result)
                {
                    if (result)
                    {
                        await Plugin.Permissions.CrossPermissions.Current.RequestPermissionAsync<Plugin.Permissions.CameraPermission>();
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

        private async Task ChooseFileRetro()
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                string filepath = await TakePhoto();
                if (filepath == null)
                {
                    return;
                }
                // Uses the same order as the front photo: bytes first, then preview, so a read
                // failure leaves both unchanged.
                _retroImage = await System.IO.File.ReadAllBytesAsync(filepath);
                RetroImage = ImageSource.FromFile(filepath);
            }
            catch (Plugin.Media.Abstractions.MediaPermissionException e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async delegate (bool result)
                {
                    if (result)
                    {
                        await Plugin.Permissions.CrossPermissions.Current.RequestPermissionAsync<Plugin.Permissions.CameraPermission>();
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
        /// Returns the saved photo's file path, or null when no camera is available or no file is
        /// produced.
        /// </summary>
        private async Task<string> TakePhoto()
        {
            // Initialize is awaited before the availability flags are read.
            await Plugin.Media.CrossMedia.Current.Initialize();
            // Both a camera and photo capture support are required; otherwise an alert is shown
            // and null is returned.
            if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
            {
                await App.DisplayAlert("Errore", "Nessuna fotocamera disponibile", "OK", null);
                return null;
            }
            // A GUID file name keeps successive photos from overwriting each other in the
            // directory. Medium size and quality 50 reduce the bytes that are later base64-encoded
            // for upload.
            var mediaFile = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(
                                new Plugin.Media.Abstractions.StoreCameraMediaOptions
                                {
                                    Directory = "Lumio",
                                    Name = string.Format("{0}.jpg", Guid.NewGuid()),
                                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                                    CompressionQuality = 50,
                                    SaveMetaData = true
                                });
            // A null media file gives a null path, which callers treat as no photo taken.
            return mediaFile?.Path;
        }

        private async Task Save()
        {
            // Returns while a photo is being taken or a previous save is still running.
            if (IsBusy)
            {
                return;
            }
            // Checks run in this order, and whitespace-only input counts as missing. Localita and
            // Telefono are not required.
            if (string.IsNullOrWhiteSpace(Nominativo))
            {
                await App.DisplayAlert("Specificare il nominativo", "", "OK", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(Indirizzo))
            {
                await App.DisplayAlert("Specificare l'indirizzo", "", "OK", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(Civico))
            {
                await App.DisplayAlert("Specificare il civico", "", "OK", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(Comune))
            {
                await App.DisplayAlert("Specificare il comune", "", "OK", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(Cap))
            {
                await App.DisplayAlert("Specificare il CAP", "", "OK", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(Cellulare))
            {
                await App.DisplayAlert("Specificare il numero di cellulare", "", "OK", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(Email))
            {
                await App.DisplayAlert("Specificare un recapito email", "", "OK", null);
                return;
            }
            // At least one of the three contact time slots must be selected.
            if (!OttoDodici && !DodiciQuattordici && !QuattordiciDiciotto)
            {
                await App.DisplayAlert("Selezionare almeno una fascia oraria per il contatto telefonico", "", "OK", null);
                return;
            }
            // Both sides of the document are required; a single photo is not enough.
            if (this._fronteImage == null || this._retroImage == null)
            {
                await App.DisplayAlert("Allegare il proprio documento d'identità fronte/retro", "", "OK", null);
                return;
            }
            // IsBusy is set only after validation, so the alerts above never leave the form
            // locked.
            IsBusy = true;
            try
            {
                // Base64 grows the data by about 4/3. For example, 300,000 photo bytes become a
                // 400,000-character string.
                string fronteBase = Convert.ToBase64String(this._fronteImage);
                string retroBase = Convert.ToBase64String(this._retroImage);
                // The contract is identified by CodiceContratto rather than IdContratto, and the
                // address arguments are passed as Comune, Localita, Indirizzo, Civico, Cap.
                await Services.SendDisdettaContrattoAsync(DataManager.UserProfile.IdUtente, this.Contratto.CodiceContratto, DataDisdetta, Nominativo, Comune, Localita, Indirizzo, Civico, Cap, Telefono, Cellulare, Email, OttoDodici, DodiciQuattordici, QuattordiciDiciotto, fronteBase, retroBase);
                await App.DisplayAlert("Disdetta inviata con successo", "", "OK", null);
                // Only after a successful send and a dismissed alert is the whole navigation stack
                // popped back to its root. On failure the form stays open with its data kept.
                await Navigation.PopToRootAsync();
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
    }
}
