/*
 * Loads the page's XAML layout, then binds the page to a ContrattiViewModel that receives the page
 * itself.
 */
using Xamarin.Forms;

namespace LanneRex
{
    public partial class ContrattiPage : ContentPage
    {
        public ContrattiPage()
        {
            InitializeComponent();

            BindingContext = new ContrattiViewModel(this);
        }
    }
}
