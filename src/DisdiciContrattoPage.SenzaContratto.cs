/*
 * Xamarin.Forms page whose constructor here only builds the layout declared in its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DisdiciContrattoPage : ContentPage
    {
        public DisdiciContrattoPage()
        {
            // Named XAML elements stay null until this call creates them.
            InitializeComponent();
        }
    }
}
