/*
 * Lists the contracts of the last selected utenza and reloads them each time the page appears.
 * Every load stores the addresses of all returned contracts for the filter popup. A non-null
 * filter is passed to the service and also checked locally, contract by contract, through its
 * Accetta method. Tapping a contract opens its detail page, except for supply type 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;

namespace LanneRex
{
    public class ContrattiViewModel : BaseViewModel
    {
        private bool _showContratti;
        /// <summary>
        /// Starts as an empty list, so a popup opened before the first load offers no addresses.
        /// Repeated addresses are not merged.
        /// </summary>
        private IList<string> _indirizzi = new List<string>();

        public ICommand OpenFiltersCommand => GetCommand("OpenFiltersCommand");
        public ICommand SelectedItemCommand => GetCommand("SelectedItemCommand");

        public bool ShowContratti
        {
            get => _showContratti;
            set
            {
                if (_showContratti == value) return;
                _showContratti = value;
                OnPropertyChanged(nameof(ShowContratti));
            }
        }

        public ObservableRangeCollection<SuperContratto> Contratti { get; } = new ObservableRangeCollection<SuperContratto>();

        public ContrattiViewModel(Page page) : base(page)
        {
            AddCommand("OpenFiltersCommand", new Command(async () => await OpenFilters()));
            AddCommand("SelectedItemCommand", new Command<object>(async item =>
            {
                if (item != null) await OpenDetail((SuperContratto)item);
            }));
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
            IsFirstLoad = false;
        }

        private async Task LoadData(GenericFilter filter = null)
        {
            // A filtered load that comes while another load runs is dropped.
            if (IsBusy) return;
            IsBusy = true;

            try
            {
                ShowContratti = false;
                var contratti = await Services.GetContrattiAsync(Settings.LastUtenzaSelectedSuggettId, filter?.Indirizzo, filter?.Fornitura, filter?.Stato, filter?.Anno);
                // The addresses the filter popup offers are those of the whole answer.
                _indirizzi = contratti.Select(x => x.ViaIntestatario).ToList();
                // A null filter keeps everything. Otherwise Accetta decides for each contract from
                // its supply type and address.
                Contratti.ReplaceRange(contratti.Where(x => filter == null || filter.Accetta(x.IdTipoFornitura, x.ViaIntestatario)));
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                // This is in the finally, so the list reappears after a failure, still with its
                // previous contents.
                ShowContratti = true;
                IsBusy = false;
            }
        }
        private async Task OpenFilters()
        {
            var page = new FiltriContrattiPopupPage(_indirizzi);
            page.OnClose += async filter =>
            {
                // The reload runs before the popup is closed, so the popup stays on screen during
                // the load. A null filter closes it at once.
                if (filter != null) await LoadData(filter);
                await PopupNavigation.Instance.PopAsync();
            };

            await PopupNavigation.Instance.PushAsync(page);
        }

        private async Task OpenDetail(SuperContratto contratto)
        {
            // Contracts whose IdTipoFornitura is 4 open no page, so tapping them does nothing.
            if (contratto.IdTipoFornitura == 4) return;

            var page = new ContrattoDettaglioPage(contratto);
            await Navigation.OpenPageSingleClickAsync(page, nameof(OpenDetail));
        }
    }
}
