/*
 * Xamarin.Forms page code-behind that loads its compiled XAML, then binds a view model built from
 * this page and the given contract.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CambiaResidenzaPage : ContentPage
    {
        public CambiaResidenzaPage(Contratto contratto)
        {
            InitializeComponent();
            BindingContext = new CambiaResidenzaViewModel(this, contratto);
        }
    }
}
