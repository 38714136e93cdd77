/*
 * Drives the detail screen of one bill. Each time the page appears, it fetches the bill again from
 * the service, using the current bill's code and OCR. It also exposes commands to pay, to open the
 * installment page, and to download and open two PDFs. Paying creates a payment request from the
 * account's contact data, registers the returned transaction id with the service, sends the
 * request to the customer and then reloads the bill. The flags IsBusy, IsPaying and the two
 * file-loading flags stop runs from overlapping. Each setter also raises change notices for the
 * derived properties that read it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class BollettaDettaglioViewModel : BaseViewModel
    {
        /// <summary>
        /// The bill being shown. LoadData replaces it with a freshly fetched object, rather than
        /// updating it in place.
        /// </summary>
        private Bolletta _bolletta;
        private bool _isPaying;
        private bool _isLoadingFile;
        private bool _isLoadingDetail;

        public ICommand PayCommand => GetCommand("PayCommand");
        public ICommand RateizzaCommand => GetCommand("RateizzaCommand");
        public ICommand OpenFileCommand => GetCommand("OpenFileCommand");
        public ICommand OpenFileDettaglioCommand => GetCommand("OpenFileDettaglioCommand");

        public Bolletta Bolletta
        {
            get => _bolletta;
            set
            {
                if (Equals(_bolletta, value)) return;
                _bolletta = value;
                // IsPagaVisible reads the bill's flags, so it is notified here too. Without this,
                // the pay button would keep its old visibility after LoadData swaps in the
                // refreshed bill.
                OnPropertyChanged(nameof(IsPagaVisible));
                OnPropertyChanged(nameof(Bolletta));
            }
        }

        public bool IsPaying
        {
            get => _isPaying;
            set
            {
                if (_isPaying == value) return;
                _isPaying = value;
                OnPropertyChanged(nameof(IsPagaVisible));
                OnPropertyChanged(nameof(IsPaying));
            }
        }

        /// <summary>
        /// Shows the pay button only when the bill is unpaid, payable and not already in payment,
        /// and no Pay call is running. It reads Bolletta without a null check, so a bill must be
        /// set before the view binds to it.
        /// </summary>
        public bool IsPagaVisible => Bolletta.IsNotPagata && Bolletta.IsPagabile && !Bolletta.IsInPagamento && !IsPaying;

        public bool IsLoadingFile
        {
            get => _isLoadingFile;
            set
            {
                if (_isLoadingFile == value) return;
                _isLoadingFile = value;
                OnPropertyChanged(nameof(IsNotLoadingFile));
                OnPropertyChanged(nameof(IsLoadingFile));
            }
        }

        public bool IsNotLoadingFile => !IsLoadingFile;

        public bool IsLoadingDettaglioFile
        {
            get => _isLoadingDetail;
            set
            {
                if (_isLoadingDetail == value) return;
                _isLoadingDetail = value;
                OnPropertyChanged(nameof(IsNotLoadingDettaglioFile));
                OnPropertyChanged(nameof(IsLoadingDettaglioFile));
            }
        }

        public bool IsNotLoadingDettaglioFile => !IsLoadingDettaglioFile;

        /// <summary>
        /// Bolletta is assigned before the commands are added, so the visibility bindings have a
        /// bill from the start.
        /// </summary>
        public BollettaDettaglioViewModel(Page page, Bolletta bolletta) : base(page)
        {
            Bolletta = bolletta;

            AddCommand("PayCommand", new Command(async () => await Pay()));
            AddCommand("RateizzaCommand", new Command(async () => await Rateizza()));
            // The command parameter is cast to string. Any other non-null type throws
            // InvalidCastException when the command runs.
            AddCommand("OpenFileCommand", new Command<object>(async fileId => await OpenFile((string)fileId)));
            AddCommand("OpenFileDettaglioCommand", new Command<object>(async fileId => await OpenDettaglioFile((string)fileId)));
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
        }

        private async Task LoadData()
        {
            // A reload that comes while another is running is dropped, and the current bill stays
            // as it is.
            if (IsBusy) return;
            IsBusy = true;

            try
            {
                // The user id comes from the profile, while the bill code and OCR come from the
                // bill being replaced. The new value goes through the setter, so the pay button is
                // re-evaluated.
                Bolletta = await Services.GetBollettaAsync(DataManager.UserProfile.IdUtente, Bolletta.CodiceBolletta, Bolletta.Ocr);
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

        private async Task Pay()
        {
            // Pay has its own guard, separate from IsBusy. This lets the final LoadData run while
            // IsPaying is still true, and the button stays hidden until the reload ends.
            if (IsPaying) return;
            IsPaying = true;

            try
            {
                // Generare link pagamento clic2pay
                var transactionId = await ClicPayServices.CreatePaymentRequestAsync(
                    DataManager.Account.RagioneSociale,
                    DataManager.Account.Cellulare,
                    DataManager.Account.Email,
                    $"Pagamento Fattura n° {Bolletta.NumeroFattura} Utente {DataManager.UserProfile.IdUtente}",
                    Bolletta.TotaleDaPagare,
                    DataManager.UserProfile.IdUtente,
                    Bolletta.NumeroFattura,
                    Bolletta.Ocr);

                // Registering the transaction comes before sending the link. If registration
                // throws, the catch takes over and the customer never receives a link.
                await Services.SendPagamentoAsync(DataManager.UserProfile.IdUtente, Bolletta.CodiceBolletta, transactionId, Bolletta.Ocr);

                // Mandare link al cliente
                await ClicPayServices.SendPaymentRequestAsync(transactionId);

                // An empty Cellulare falls back to email. With a mobile number, the alert reads
                // "Abbiamo inviato un sms al numero 333… con un link …". Without one, the text
                // "all'indirizzo email" plus the address goes in the same slot.
                var destinatario = string.IsNullOrEmpty(DataManager.Account.Cellulare) ? "all'indirizzo email " + DataManager.Account.Email : $"un sms al numero {DataManager.Account.Cellulare} con";
                await App.DisplayAlert($"Abbiamo inviato {destinatario} un link con le istruzioni per il pagamento", "", "OK");

                await LoadData();
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsPaying = false;
            }
        }

        private async Task OpenFile(string fileId)
        {
            // Both file commands check both loading flags. So only one download runs at a time,
            // and none starts while the bill is loading.
            if (IsBusy || IsLoadingFile || IsLoadingDettaglioFile) return;

            try
            {
                // The flag is set inside try, so the finally clears it even when the download
                // fails.
                IsLoadingFile = true;
                var file = await Services.GetPdfAsync(fileId);
                // The file name is the file id plus ".pdf" inside the personal documents folder.
                // For example, id "A12" becomes ".../A12.pdf".
                var nome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"{fileId}.pdf");
                await Utility.SaveAndOpenFile(file, nome);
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

        /// <summary>
        /// Same steps as OpenFile, but it toggles IsLoadingDettaglioFile. This lets the view show
        /// progress on the detail link alone.
        /// </summary>
        private async Task OpenDettaglioFile(string fileId)
        {
            if (IsBusy || IsLoadingFile || IsLoadingDettaglioFile) return;

            try
            {
                IsLoadingDettaglioFile = true;
                var file = await Services.GetPdfAsync(fileId);
                var nome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"{fileId}.pdf");
                await Utility.SaveAndOpenFile(file, nome);
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsLoadingDettaglioFile = false;
            }
        }

        /// <summary>
        /// Has no busy guard. It hands the current bill object to the installment page.
        /// </summary>
        private async Task Rateizza()
        {
            var page = new RateizzazionePage(Bolletta);
            await Navigation.OpenPageSingleClickAsync(page, nameof(Rateizza));
        }
    }
}
