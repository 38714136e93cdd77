/*
 * Builds a detail page for one Bolletta, binding it to a view model given both the page and the
 * bolletta.
 */
using Xamarin.Forms;

namespace LanneRex
{
    public partial class BollettaDettaglioPage : ContentPage
    {
        public BollettaDettaglioPage(Bolletta bolletta)
        {
            InitializeComponent();
            BindingContext = new BollettaDettaglioViewModel(this, bolletta);
        }
    }
}
