/*
 * Lists the user's practices, with server-side and client-side filtering, an empty-state flag and
 * navigation to the detail and new-practice pages. LoadData refills the list on three occasions.
 * It runs on appearance without a filter, after the filter popup closes with a filter, and after
 * the new-practice page closes asking for a reload. Addresses from the last server response feed
 * the choices of the filter popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace LanneRex
{
    public class PraticheViewModel : BaseViewModel
    {
        public ObservableRangeCollection<Pratica> Pratiche { get; } = new ObservableRangeCollection<Pratica>();

        public ICommand OpenFiltersCommand => GetCommand("OpenFiltersCommand");

        public ICommand SelectedItemCommand => GetCommand("SelectedItemCommand");

        public ICommand AddNewPraticaCommand => GetCommand("AddNewPraticaCommand");

        /// <summary>
        /// True only after a load ends with an empty list; it is reset to false at the start of
        /// each load.
        /// </summary>
        public bool HasNotPratiche
        {
            get => _hasNotPratiche;
            set
            {
                if (_hasNotPratiche == value)
                {
                    return;
                }

                _hasNotPratiche = value;
                OnPropertyChanged(nameof(HasNotPratiche));
            }
        }

        /// <summary>
        /// Hidden while a load runs and set true in the finally block, so the list area reappears
        /// even after a failed load.
        /// </summary>
        public bool ShowPratiche
        {
            get => _showPratiche;
            set
            {
                if (_showPratiche == value)
                {
                    return;
                }

                _showPratiche = value;
                OnPropertyChanged(nameof(ShowPratiche));
            }
        }

        private bool _hasNotPratiche;
        private bool _showPratiche;
        /// <summary>
        /// Addresses from the last server response, one per practice and in response order, handed
        /// to the filter popup; empty until the first load succeeds.
        /// </summary>
        private IList<string> _indirizzi = new List<string>();

        public PraticheViewModel(Page page) : base(page)
        {
            AddCommand("OpenFiltersCommand", new Command(async () => await OpenFilters()));
            AddCommand("SelectedItemCommand", new Command(async (item) =>
            {
                if (item != null)
                {
                    await OpenDetail((Pratica)item);
                }
            }));
            AddCommand("AddNewPraticaCommand", new Command(async () => await AddNewPratica()));
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
            // A filter applied through the popup is not reused here, so each appearance reloads
            // the unfiltered list.
            IsFirstLoad = false;
        }

        private async Task LoadData(GenericFilter filter = null)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                HasNotPratiche = false;
                ShowPratiche = false;
                // Filter fields go to the server as nulls when no filter is given; the practices
                // are requested for the saved selected subject id.
                var pratiche = await Services.GetPraticheAsync(Settings.LastUtenzaSelectedSuggettId, filter?.Indirizzo, filter?.Fornitura, filter?.Stato, filter?.Anno);
                // Taken before the client-side filter, so the popup still offers addresses that
                // the current filter hides.
                _indirizzi = pratiche.Select(x => x.Indirizzo).ToList();
                // ReplaceRange swaps the whole content. With a filter, Accetta decides on each
                // practice's supply type and address.
                Pratiche.ReplaceRange(pratiche.Where(x => filter == null || filter.Accetta(x.IdTipoFornitura, x.Indirizzo)));
                HasNotPratiche = !Pratiche.Any();
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                ShowPratiche = true;
                IsBusy = false;
            }
        }

        async Task AddNewPratica()
        {
            var page = new NuovaPraticaPage();

            // Subscribed before the page opens, so its close is handled. Only a close with reload
            // set to true refreshes the list and pops the page.
            page.OnClose += async (reload) =>
            {
                if (reload)
                {
                    await LoadData();
                    await Navigation.PopAsync();
                }
            };

            await Navigation.OpenPageSingleClickAsync(page);
        }

        async Task OpenFilters()
        {
            var popupPage = new FiltriPratichePopupPage(_indirizzi);

            // A null filter just closes the popup, while any other filter reloads the list first;
            // the popup is closed in both cases.
            popupPage.OnClose += async (filter) =>
            {
                if (filter != null)
                {
                    await LoadData(filter);
                }

                await PopupNavigation.Instance.PopAsync();
            };

            await PopupNavigation.Instance.PushAsync(popupPage);
        }

        async Task OpenDetail(Pratica pratica)
        {
            await Navigation.OpenPageSingleClickAsync(new PraticaDettaglioPage(pratica));
        }
    }
}
