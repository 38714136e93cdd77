/*
 * Xamarin.Forms page that loads its compiled XAML layout, then binds it to an AutolettureViewModel
 * built from the page and the given Contratto.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AutoletturePage : ContentPage
	{
		public AutoletturePage(Contratto contratto)
		{
			InitializeComponent();

			BindingContext = new AutolettureViewModel(this, contratto);
		}
	}
}
