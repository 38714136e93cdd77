/*
 * Builds the XAML-defined page and binds it to a BolletteViewModel that holds a reference to the
 * page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BollettePage : ContentPage
    {
        public BollettePage()
        {
            InitializeComponent();

            // Set after InitializeComponent so the XAML-created child controls exist and inherit
            // this context.
            BindingContext = new BolletteViewModel(this);
        }
    }
}
