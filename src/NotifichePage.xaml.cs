/*
 * Notifications page that creates its view model once and exposes it for the tab title binding and
 * reloads.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotifichePage : ContentPage
    {
        public NotificheViewModel ViewModel { get; }

        public NotifichePage()
        {
            InitializeComponent();
            BindingContext = ViewModel = new NotificheViewModel(this);
        }
    }
}
