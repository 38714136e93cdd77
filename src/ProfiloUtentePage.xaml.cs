/*
 * Builds the XAML-defined page, then binds it to a view model that receives this page.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace LanneRex
{
	public partial class ProfiloUtentePage : ContentPage
    {
		public ProfiloUtentePage()
		{
			InitializeComponent();
            BindingContext = new ProfiloUtenteViewModel(this);  
        }
	}
}
