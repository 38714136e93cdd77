/*
 * Drives the detail page of one offer for a contract. It reloads the offer from the server when
 * the page appears, lets the user photograph the front and back of an identity document, and sends
 * the acceptance with both photos and a chosen ownership type. The two photo commands share the
 * TakePhoto helper. Each keeps the raw bytes in a field for Save and an ImageSource for the
 * preview. LoadData, both photo commands and Save share the IsBusy flag, so only one of them runs
 * at a time, while DownloadFile keeps its own IsLoadingFile flag and only checks IsBusy.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;

namespace LanneRex
{
    public class OffertaDettaglioViewModel : BaseViewModel
    {
        /// <summary>
        /// Picker options for the ownership type, filled once in the constructor from the lookup
        /// table. Each Code is the lookup key as text, which Save parses back to an int.
        /// </summary>
        public ObservableRangeCollection<GenericPickerObject> Titolarita { get; } = new ObservableRangeCollection<GenericPickerObject>();

        /// <summary>
        /// The command properties look commands up by the same name strings that the constructor
        /// registers with AddCommand, so a rename must change both places.
        /// </summary>
        public ICommand ChooseFileFronteCommand => GetCommand("ChooseFileFronteCommand");

        public ICommand ChooseFileRetroCommand => GetCommand("ChooseFileRetroCommand");

        public ICommand SaveCommand => GetCommand("SaveCommand");

        public ICommand DownloadFileCommand => GetCommand("DownloadFileCommand");

        /// <summary>
        /// Starts as the offer passed to the constructor and is replaced by the server copy in
        /// LoadData; setting an equal value raises no change notification.
        /// </summary>
        public OffertaContratto Offerta
        {
            get => _offerta;
            internal set
            {
                if (Equals(_offerta, value))
                {
                    return;
                }

                _offerta = value;
                OnPropertyChanged(nameof(Offerta));
            }
        }

        public Contratto Contratto { get; }

        public GenericPickerObject SelectedTitolarita
        {
            get => _selectedTitolarita;
            internal set
            {
                if (Equals(_selectedTitolarita, value))
                {
                    return;
                }

                _selectedTitolarita = value;
                OnPropertyChanged(nameof(SelectedTitolarita));
            }
        }

        public ImageSource FronteImage
        {
            get => _fronteImageSource;
            private set
            {
                if (Equals(_fronteImageSource, value))
                {
                    return;
                }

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
                {
                    return;
                }

                _retroImageSource = value;

                OnPropertyChanged(nameof(RetroImage));
            }
        }

        public bool IsLoadingFile
        {
            get
            {
                return _isLoadingFile;
            }
            private set
            {
                if (_isLoadingFile == value)
                {
                    return;
                }

                _isLoadingFile = value;
                OnPropertyChanged(nameof(IsLoadingFile));
            }
        }


        /// <summary>
        /// Raw bytes of the front photo, read from the file in ChooseFileFronte and base64-encoded
        /// in Save; they stay null until a photo is taken, and while null they block Save.
        /// </summary>
        private byte[] _fronteImage;
        private byte[] _retroImage;
        /// <summary>
        /// Offer id copied from Offerta at the start of LoadData, before Offerta is replaced, and
        /// sent by Save as the offer being accepted.
        /// </summary>
        private int _idOfferta;
        private OffertaContratto _offerta;
        private GenericPickerObject _selectedTitolarita;
        private ImageSource _fronteImageSource;
        private ImageSource _retroImageSource;
        private bool _isLoadingFile;

        public OffertaDettaglioViewModel(Page page, OffertaContratto offerta, Contratto contratto) : base(page)
        {
            Offerta = offerta;
            Contratto = contratto;
            // Each lookup entry becomes one picker item. For a key of 3 the item gets Code "3", so
            // int.Parse in Save yields 3 again.
            Titolarita.AddRange(DataManager.Lookups.TipoTitolarita.Select(x => new GenericPickerObject { Code = x.Key.ToString(), Description = x.Value }), System.Collections.Specialized.NotifyCollectionChangedAction.Add);
            AddCommand("ChooseFileFronteCommand", new Command(async () => await ChooseFileFronte()));
            AddCommand("ChooseFileRetroCommand", new Command(async () => await ChooseFileRetro()));
            AddCommand("SaveCommand", new Command(async () => await Save()));
            // The download command takes its parameter as object and casts it to string, so the
            // binding must pass the file id as a string.
            AddCommand("DownloadFileCommand", new Command<object>(async (id) => await DownloadFile((string)id)));
        }

        /// <summary>
        /// Runs on every appearance, so returning to the page fetches the offer again.
        /// </summary>
        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
        }

        private async Task LoadData()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                _idOfferta = Offerta.IdOfferta;
                // Fetches the full offer for the current user and this contract's supply type; on
                // failure Offerta keeps its previous value and the error is reported.
                Offerta = await Services.GetOffertaAsync(DataManager.UserProfile.IdUtente, Contratto.IdContratto, Contratto.IdTipoFornitura, Offerta.IdOfferta);
                IsLoaded = true;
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

        async Task ChooseFileFronte()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                // A null path means no camera was available or no photo came back, and the stored
                // image is left unchanged.
                var file = await TakePhoto();

                if (file == null)
                {
                    return;
                }

                // The bytes are kept for upload and the same file path feeds the preview, so both
                // reflect the same photo.
                _fronteImage = await File.ReadAllBytesAsync(file);
                FronteImage = ImageSource.FromFile(file);
            }
            catch (MediaPermissionException ex)
            {
                // A denied camera permission is reported, then the user is asked whether to
                // request it again. Only a positive answer triggers the permission request, and
                // the photo is not retaken afterwards.
                await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async result =>
                {
                    if (result)
                    {
                        await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                    }
                });
                return;
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
                return;
            }
            finally
            {
                // Runs on every exit from the try block, including the early return for a null
                // path and after handled errors, so the command does not stay blocked.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same flow as ChooseFileFronte, but fills the back-side bytes and preview.
        /// </summary>
        async Task ChooseFileRetro()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                var file = await TakePhoto();

                if (file == null)
                {
                    return;
                }

                _retroImage = await File.ReadAllBytesAsync(file);
                RetroImage = ImageSource.FromFile(file);
            }
            catch (MediaPermissionException ex)
            {
                await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare", true);
                await App.DisplayQuestion("L'utente ha negato i permessi della fotocamera, riattivarli?", "Errore", "OK", "Annulla", async result =>
                {
                    if (result)
                    {
                        await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                    }
                });
                return;
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task DownloadFile(string fileId)
        {
            // Downloads check IsBusy but never set it, so the other commands stay free during a
            // download; a second tap during a download is ignored through IsLoadingFile.
            if (IsBusy || IsLoadingFile)
            {
                return;
            }

            try
            {
                IsLoadingFile = true;
                var file = await Services.GetOffertaPdfAsync(fileId);

                // Saves into the personal documents folder under the id, so an id of "42" becomes
                // 42.pdf there, and a repeat download of the same id targets the same path.
                var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"{fileId}.pdf");
                await Utility.SaveAndOpenFile(file, fileName);
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsLoadingFile = false;
            }
        }

        async Task<string> TakePhoto()
        {
            // The media plugin is initialized before its availability flags are read.
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await App.DisplayAlert("Errore", "Nessuna fotocamera disponibile", "OK");
                return null;
            }

            // Each photo gets a unique GUID file name and is shrunk to the plugin's medium size.
            // It is saved at compression quality 50 with metadata kept.
            var mediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Directory = "Fornitore",
                Name = $"{Guid.NewGuid()}.jpg",
                PhotoSize = PhotoSize.Medium,
                CompressionQuality = 50,
                SaveMetaData = true
            });

            // Returns null when the capture yields no file.
            return mediaFile?.Path;
        }

        async Task Save()
        {
            if (IsBusy)
            {
                return;
            }

            // Checks run in order: busy, ownership type, then both photos. Each failing check
            // shows an alert and returns before IsBusy is set.
            if (SelectedTitolarita == null)
            {
                await App.DisplayAlert("Specificare un tipo titolarità", "", "OK");
                return;
            }

            if (_fronteImage == null || _retroImage == null)
            {
                await App.DisplayAlert("Allegare il proprio documento d'identità fronte/retro", "", "OK");
                return;
            }

            IsBusy = true;

            try
            {
                // The photos travel as base64 strings, where every 3 bytes become 4 characters, so
                // the payload grows by about a third.
                var base64Fronte = Convert.ToBase64String(_fronteImage);
                var base64Retro = Convert.ToBase64String(_retroImage);
                // Uses _idOfferta captured in LoadData and the contract's supply type; int.Parse
                // works because Code was built from a numeric lookup key.
                await Services.SendAdesioneOffertaAsync(DataManager.UserProfile.IdUtente, Contratto.IdContratto, _idOfferta, Contratto.IdTipoFornitura, base64Fronte, base64Retro, int.Parse(SelectedTitolarita.Code));
                await App.DisplayAlert("Offerta attivata con successo", "", "OK");
                // On success the navigation stack is popped back to the root page.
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
