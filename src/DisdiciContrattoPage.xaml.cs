/*
 * Builds the page for one contract and leaves its logic to a view model that receives both the
 * page and the contract.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Plugin.Media;

namespace LanneRex
{
    public partial class DisdiciContrattoPage : ContentPage
    {
       public DisdiciContrattoPage(Contratto contratto)
        {
            // Loads the XAML layout first, so its bindings have elements to attach to when the
            // context is set.
            InitializeComponent();
            BindingContext = new DisdiciContrattoViewModel(this, contratto);
        }
    }
}
