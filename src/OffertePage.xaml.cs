/*
 * Xamarin.Forms page whose compiled XAML layout binds to an OfferteViewModel.
 */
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

            // The view model receives this page itself and the passed Contratto.
            BindingContext = new OfferteViewModel(this, contratto);
        }
    }
}
