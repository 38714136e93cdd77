/*
 * Lists the offers available for a contract's supply type and opens the detail page of the
 * selected one. Each appearance clears the list, fetches the offers and attaches to each one an
 * image source built from its base64 image. The offers are then added in one range call.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class OfferteViewModel : BaseViewModel
    {
        public ObservableRangeCollection<OffertaContratto> Offerte { get; } = new ObservableRangeCollection<OffertaContratto>();

        public ICommand SelectedItemCommand => GetCommand("SelectedItemCommand");

        public OffertaContratto SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value))
                {
                    return;
                }

                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        private OffertaContratto _selectedItem;

        public Contratto Contratto { get; }

        public OfferteViewModel(Page page, Contratto contratto) : base(page)
        {
            // The command ignores its parameter and opens the detail for the SelectedItem
            // property, passing along this view model's contract.
            AddCommand("SelectedItemCommand", new Command(async (item) => await OpenDetail(SelectedItem)));
            Contratto = contratto;
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
            // IsFirstLoad is cleared after the first load attempt finishes, whether or not it
            // succeeded, since LoadData handles its own errors.
            IsFirstLoad = false;
        }

        private async System.Threading.Tasks.Task LoadData()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                Offerte.Clear();
                var offerte = await Services.GetOfferteAsync(Contratto.IdTipoFornitura);
                // FromStream stores a factory, so the base64 decode runs each time the image opens
                // its stream, not here; the loop only assigns the factories.
                System.Threading.Tasks.Parallel.ForEach(offerte, offerta => offerta.ImmagineOffertaSource = ImageSource.FromStream(() => new System.IO.MemoryStream(Convert.FromBase64String(offerta.ImmagineOfferta))));
                
                // All offers are added in one call after every image source is set.
                Offerte.AddRange(offerte, System.Collections.Specialized.NotifyCollectionChangedAction.Add);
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

        async System.Threading.Tasks.Task OpenDetail(OffertaContratto offerta)
        {
            await Navigation.OpenPageSingleClickAsync(new OffertaDettaglioPage(offerta, Contratto));
        }
    }
}
