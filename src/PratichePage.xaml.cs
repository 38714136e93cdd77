/*
 * Loads the page's XAML layout, then binds it to a view model that receives the page.
 */
using System.CodeDom.Compiler;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace LanneRex
{
	public partial class PratichePage : ContentPage
	{
		public PratichePage ()
		{
			InitializeComponent ();
			// Set after InitializeComponent, so the XAML-created controls exist before their
			// bindings take this context.
			BindingContext = new PraticheViewModel(this);
		}
	}
}
