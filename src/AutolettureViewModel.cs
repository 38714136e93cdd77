/*
 * Loads and shows the meter self-readings for one contract. The base class wires the page's
 * Appearing event to OnAppearing, which calls LoadData. LoadData fetches the readings for the
 * current user and the contract's code, then puts them in the bound collection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanneRex
{
    public class AutolettureViewModel : BaseViewModel
    {
        public ObservableRangeCollection<Autolettura> Autoletture { get; } = new ObservableRangeCollection<Autolettura>();

        public Contratto Contratto { get; }

        public AutolettureViewModel(Page page, Contratto contratto) : base(page)
        {
            Contratto = contratto;

            // Starts busy, so the view shows a loading state before the first fetch has finished.
            IsBusy = true;
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);

            // Runs on every appearance; ReplaceRange swaps the list, so returning to the page
            // shows each reading once.
            await LoadData();
        }

        async Task LoadData()
        {
            IsBusy = true;
            try
            {
                var autoletture = await Services.GetAutolettureAsync(DataManager.UserProfile.IdUtente, Contratto.CodiceContratto);
                Autoletture.ReplaceRange(autoletture);
            }
            catch (Exception ex)
            {
                // On any failure the list keeps whatever it showed before and the error is
                // reported to the user. The finally block clears busy in both cases.
                await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
