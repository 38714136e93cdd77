using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OffertePage : ContentPage
    {
        public OffertePage(Contratto contratto)
        {
            InitializeComponent();

            var viewModel = new OfferteViewModel(this, contratto);

            // Item templates locate this view model by type for contract colour and icon.
            BindingContext = viewModel;
        }
    }
}
