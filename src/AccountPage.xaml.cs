using Xamarin.Forms;

namespace LanneRex
{
    public partial class AccountPage : ContentPage
    {
        public AccountPage()
        {
            InitializeComponent();
            // The XAML bindings for labels and button commands resolve against this view model.
            BindingContext = new AccountViewModel(this);
            //Workaround: imposta il titolo della pagina successiva a vuoto
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }
    }
}
