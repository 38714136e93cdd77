/*
 * Lists the bills of the last selected utenza and reloads them each time the page appears. A popup
 * collects a filter; a non-null result reloads the list, passing the filter's address, supply,
 * state and year to the service. The payment state is also filtered again locally on the answer.
 * Tapping a bill opens its detail page. ShowBollette hides the list while a load runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;

namespace LanneRex
{
    public class BolletteViewModel : BaseViewModel
    {
        private bool _showBollette;

        public ICommand OpenFiltersCommand => GetCommand("OpenFiltersCommand");
        public ICommand SelectedItemCommand => GetCommand("SelectedItemCommand");

        public bool ShowBollette
        {
            get => _showBollette;
            set
            {
                if (_showBollette == value) return;
                _showBollette = value;
                OnPropertyChanged(nameof(ShowBollette));
            }
        }

        public ObservableRangeCollection<Bolletta> Bollette { get; } = new ObservableRangeCollection<Bolletta>();

        public BolletteViewModel(Page page) : base(page)
        {
            AddCommand("OpenFiltersCommand", new Command(async () => await OpenFilters()));
            AddCommand("SelectedItemCommand", new Command<object>(async item =>
            {
                if (item != null) await OpenDetail((Bolletta)item);
            }));
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
            // IsFirstLoad is cleared only after the first load has finished, or has been skipped
            // by the busy guard.
            IsFirstLoad = false;
        }

        private async Task LoadData(GenericFilter filter = null)
        {
            // A filtered load that comes while another load runs is dropped, so the filter chosen
            // in the popup is lost.
            if (IsBusy) return;
            IsBusy = true;

            try
            {
                ShowBollette = false;
                var bollette = await Services.GetBolletteAsync(Settings.LastUtenzaSelectedSuggettId, filter?.Indirizzo, filter?.Fornitura, filter?.Stato, filter?.Anno);
                // Stato "-1" or an empty value keeps every returned bill. For example, Stato "2"
                // keeps only bills with IdStatoPagamento 2. A non-numeric Stato makes int.Parse
                // throw, and the catch below reports it.
                Bollette.ReplaceRange(filter != null && !string.IsNullOrEmpty(filter.Stato) && filter.Stato != "-1" ? bollette.Where(x => x.IdStatoPagamento == int.Parse(filter.Stato)) : bollette);
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                // This is in the finally, so the list reappears even after a failed load. It then
                // shows its previous contents.
                ShowBollette = true;
                IsBusy = false;
            }
        }
        private async Task OpenFilters()
        {
            var page = new FiltriBollettePopupPage();
            page.OnClose += async filter =>
            {
                // The popup is closed before reloading. A null filter only closes it.
                await PopupNavigation.Instance.PopAsync();
                if (filter != null) await LoadData(filter);
            };

            await PopupNavigation.Instance.PushAsync(page);
        }

        private async Task OpenDetail(Bolletta bolletta)
        {
            var page = new BollettaDettaglioPage(bolletta);
            await Navigation.OpenPageSingleClickAsync(page, nameof(OpenDetail));
        }
    }
}
