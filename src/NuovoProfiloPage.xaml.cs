/*
 * Loads the page layout from XAML, then binds it to a view model that holds this page.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace LanneRex
{
    public partial class NuovoProfiloPage : ContentPage
    {
        public NuovoProfiloPage()
        {
            InitializeComponent();

            // Set after InitializeComponent, so the XAML-declared controls exist when their
            // bindings resolve.
            BindingContext = new NuovoProfiloViewModel(this);
        }
    }
}
