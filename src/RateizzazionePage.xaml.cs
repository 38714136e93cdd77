/*
 * Xamarin.Forms page whose bindings resolve against a view model built from the given Bolletta.
 */
using Xamarin.Forms;

namespace LanneRex
{
	public partial class RateizzazionePage : ContentPage
	{
		public RateizzazionePage(Bolletta bolletta)
		{
            InitializeComponent();
            // Set after InitializeComponent, so the XAML-defined controls exist when bindings
            // attach.
            BindingContext = new RateizzazioneViewModel(this, bolletta);
		}
	}
}
