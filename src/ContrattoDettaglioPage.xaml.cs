using System;
using Xamarin.Forms;

namespace LanneRex
{
	public partial class ContrattoDettaglioPage : ContentPage
	{
		public ContrattoDettaglioPage(SuperContratto contratto) : this()
		{
			// The chained constructor runs InitializeComponent before the binding context is set,
			// so the XAML bindings exist to receive it.
			BindingContext = new ContrattoDettaglioViewModel(this, contratto);
			// Applies to pages pushed on top of this one, whose back button shows no text.
			NavigationPage.SetBackButtonTitle(this, String.Empty);
		}
	}
}
