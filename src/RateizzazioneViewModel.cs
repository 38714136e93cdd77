/*
 * Shows one bill and sends a request to split it into installments, or opens the web page with the
 * installment conditions. Rateizza is guarded by IsBusy and returns to the root page after the
 * request succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace LanneRex
{
    public class RateizzazioneViewModel : BaseViewModel
    {
        public ICommand RateizzaCommand => GetCommand("RateizzaCommand");

        public ICommand GoToInformativaCommand => GetCommand("GoToInformativaCommand");

        public Bolletta Bolletta
        {
            get => _bolletta;
            set
            {
                if (Equals(_bolletta, value))
                {
                    return;
                }

                _bolletta = value;
                OnPropertyChanged(nameof(Bolletta));
            }
        }

        private Bolletta _bolletta;

        public RateizzazioneViewModel(Page page, Bolletta bolletta) : base(page)
        {
            Bolletta = bolletta;
            AddCommand("RateizzaCommand", new Command(async () => await Rateizza()));
            AddCommand("GoToInformativaCommand", new Command(async () => await GoToInformativa()));
        }

        /// <summary>
        /// Sends only the current user id and the bill code; on failure the error is reported and
        /// the page stays open.
        /// </summary>
        private async Task Rateizza()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                await Services.SendRateizzazioneAsync(DataManager.UserProfile.IdUtente, Bolletta.CodiceBolletta);
                await App.DisplayAlert("Richiesta di rateizzazione inviata con successo", "", "OK");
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

        private async Task GoToInformativa()
        {
            // Launcher hands the address to the system. This command does not use IsBusy, so it
            // can run while a request is pending.
            await Launcher.TryOpenAsync("https://web.fornitore.example/condizione-di-rateizzazione");
        }
    }
}
