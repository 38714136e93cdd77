/*
 * Backs the form that requests a change of residence for one contract. It collects the new
 * address, phone numbers, email, the chosen phone-contact time slots, and camera photos of both
 * sides of an identity document. Each photo is kept twice: as raw bytes for upload and as an
 * ImageSource for the preview. Save checks every field in a fixed order and stops at the first
 * gap. It then sends everything, with the photos base64-encoded, and returns to the root page. The
 * photo commands and Save share IsBusy, so they cannot overlap.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Xamarin.Forms;

namespace LanneRex
{
    public class CambiaResidenzaViewModel : BaseViewModel
    {
        /// <summary>
        /// Raw bytes of the captured front photo. Save refuses to submit while this or _retroImage
        /// is null.
        /// </summary>
        private byte[] _fronteImage;
        private byte[] _retroImage;
        private string _comune;
        private string _indirizzo;
        private string _civico;
        private string _telefono;
        private string _cellulare;
        private string _email;
        /// <summary>
        /// The three contact time slots. Any combination is allowed, but Save needs at least one to
        /// be true.
        /// </summary>
        private bool _ottoDodici;
        private bool _dodiciQuattordici;
        private bool _quattordiciDiciotto;
        private ImageSource _fronteImageSource;
        private ImageSource _retroImageSource;
        private bool _isLoadingFile;

        public ICommand ChooseFileFronteCommand => GetCommand("ChooseFileFronteCommand");
        public ICommand ChooseFileRetroCommand => GetCommand("ChooseFileRetroCommand");
        public ICommand SaveCommand => GetCommand("SaveCommand");

        public Contratto Contratto { get; }

        public string Comune
        {
            get => _comune;
            set
            {
                // The comparison is ordinal, so a change of letter case alone still raises the
                // notice. Null compared with null counts as equal.
                if (string.Equals(_comune, value, StringComparison.Ordinal))
                    return;
                _comune = value;
                OnPropertyChanged(nameof(Comune));
            }
        }

        public string Indirizzo
        {
            get => _indirizzo;
            set
            {
                if (string.Equals(_indirizzo, value, StringComparison.Ordinal))
                    return;
                _indirizzo = value;
                OnPropertyChanged(nameof(Indirizzo));
            }
        }

        public string Civico
        {
            get => _civico;
            set
            {
                if (string.Equals(_civico, value, StringComparison.Ordinal))
                    return;
                _civico = value;
                OnPropertyChanged(nameof(Civico));
            }
        }

        public string Telefono
        {
            get => _telefono;
            set
            {
                if (string.Equals(_telefono, value, StringComparison.Ordinal))
                    return;
                _telefono = value;
                OnPropertyChanged(nameof(Telefono));
            }
        }

        public string Cellulare
        {
            get => _cellulare;
            set
            {
                if (string.Equals(_cellulare, value, StringComparison.Ordinal))
                    return;
                _cellulare = value;
                OnPropertyChanged(nameof(Cellulare));
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (string.Equals(_email, value, StringComparison.Ordinal))
                    return;
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        public bool OttoDodici
        {
            get => _ottoDodici;
            set
            {
                if (_ottoDodici == value)
                    return;
                _ottoDodici = value;
                OnPropertyChanged(nameof(OttoDodici));
            }
        }

        public bool DodiciQuattordici
        {
            get => _dodiciQuattordici;
            set
            {
                if (_dodiciQuattordici == value)
                    return;
                _dodiciQuattordici = value;
                OnPropertyChanged(nameof(DodiciQuattordici));
            }
        }

        public bool QuattordiciDiciotto
        {
            get => _quattordiciDiciotto;
            set
            {
                if (_quattordiciDiciotto == value)
                    return;
                _quattordiciDiciotto = value;
                OnPropertyChanged(nameof(QuattordiciDiciotto));
            }
        }

        public ImageSource FronteImage
        {
            get => _fronteImageSource;
            private set
            {
                if (Equals(_fronteImageSource, value))
                    return;
                _fronteImageSource = value;
                OnPropertyChanged(nameof(FronteImage));
            }
        }

        public ImageSource RetroImage
        {
            get => _retroImageSource;
            private set
            {
                if (Equals(_retroImageSource, value))
                    return;
                _retroImageSource = value;
                OnPropertyChanged(nameof(RetroImage));
            }
        }

        public bool IsLoadingFile
        {
            get => _isLoadingFile;
            private set
            {
                if (_isLoadingFile == value)
                    return;
                _isLoadingFile = value;
                OnPropertyChanged(nameof(IsLoadingFile));
            }
        }

        public CambiaResidenzaViewModel(Page page, Contratto contratto) : base(page)
        {
            Contratto = contratto;

            AddCommand("ChooseFileFronteCommand", new Command(async () => await ChooseFileFronte()));
            AddCommand("ChooseFileRetroCommand", new Command(async () => await ChooseFileRetro()));
            AddCommand("SaveCommand", new Command(async () => await Save()));

            // Prefilled from the account, but editable. Save still rejects it if it is blank.
            Email = DataManager.Account.Email;
        }

        private async Task ChooseFileFronte()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                var filepath = await TakePhoto();
                // A null path means no usable camera or no file came back. The return still passes
                // through finally, so IsBusy is reset.
                if (filepath == null)
                    return;

                // The bytes are read before the preview is set. If reading throws, both the bytes
                // and the preview keep the previous photo.
                _fronteImage = await File.ReadAllBytesAsync(filepath);
                FronteImage = ImageSource.FromFile(filepath);
            }
            catch (MediaPermissionException exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
                // After the report, the user is asked whether to request camera permission again.
                // Answering OK only asks for the permission; the photo is not retaken.
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async (result) =>
                {
                    if (result)
                        await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                });
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Mirrors ChooseFileFronte for the back side, sharing the same busy guard.
        /// </summary>
        private async Task ChooseFileRetro()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                var filepath = await TakePhoto();
                if (filepath == null)
                    return;

                _retroImage = await File.ReadAllBytesAsync(filepath);
                RetroImage = ImageSource.FromFile(filepath);
            }
            catch (MediaPermissionException exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async (result) =>
                {
                    if (result)
                        await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                });
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task<string> TakePhoto()
        {
            // The plugin is initialized before its availability flags are read.
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                // Alerts the user and returns null, which the callers treat like a cancelled
                // photo.
                await App.DisplayAlert("Errore", "Nessuna fotocamera disponibile", "OK");
                return null;
            }

            // A fresh GUID name gives each shot its own file under "Documenti". Medium size with
            // quality 50 cuts the bytes that Save later base64-encodes.
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Directory = "Documenti",
                Name = $"{Guid.NewGuid()}.jpg",
                PhotoSize = PhotoSize.Medium,
                CompressionQuality = 50,
                SaveMetaData = true
            });

            // Null when the capture returned no file.
            return file?.Path;
        }

        private async Task Save()
        {
            // The busy check comes first, but IsBusy is set only after every validation passes.
            // Each alert ends the call, so the user sees one missing field at a time.
            if (IsBusy) return;
            // Whitespace-only input counts as missing here, and in the checks that follow.
            if (string.IsNullOrWhiteSpace(Comune))
            {
                await App.DisplayAlert("Specificare il comune della nuova residenza", "", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Indirizzo))
            {
                await App.DisplayAlert("Specificare l'indirizzo della nuova residenza", "", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Civico))
            {
                await App.DisplayAlert("Specificare il civico della nuova residenza", "", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Telefono))
            {
                await App.DisplayAlert("Specificare il numero di telefono", "", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Cellulare))
            {
                await App.DisplayAlert("Specificare il numero di cellulare", "", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Email))
            {
                await App.DisplayAlert("Specificare un recapito email", "", "OK");
                return;
            }

            if (!(OttoDodici || DodiciQuattordici || QuattordiciDiciotto))
            {
                await App.DisplayAlert("Selezionare almeno una fascia oraria per il contatto telefonico", "", "OK");
                return;
            }

            // Both sides are required. One photo alone gets the same message.
            if (_fronteImage == null || _retroImage == null)
            {
                await App.DisplayAlert("Allegare il proprio documento d'identità fronte/retro", "", "OK");
                return;
            }

            IsBusy = true;

            try
            {
                // Base64 yields four characters per three bytes. For example, a 300,000-byte photo
                // becomes a 400,000-character string.
                var fronte = Convert.ToBase64String(_fronteImage);
                var retro = Convert.ToBase64String(_retroImage);

                await Services.SendCambioResidenzaAsync(DataManager.UserProfile.IdUtente, Contratto.CodiceContratto, Comune, Indirizzo, Civico, Telefono, Cellulare, Email, OttoDodici, DodiciQuattordici, QuattordiciDiciotto, fronte, retro);

                await App.DisplayAlert("Richiesta di modifica residenza inviata con successo", "", "OK");
                // On success the form is left for the root page. On failure the entries stay in
                // place, so the user can retry.
                await Navigation.PopToRootAsync();
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
