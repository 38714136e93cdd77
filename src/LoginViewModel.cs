/*
 * Signs a user in with email and password. On success it stores both values in Settings and
 * replaces the app's main page with a LoadingPage. Each time the page appears, the fields are
 * refilled from Settings, so credentials saved by an earlier successful login show up again.
 * IsPassword controls whether the password is masked and which icon name ShowPasswordIcon returns,
 * and ToggleViewCommand flips it. Two further commands open the external password-recovery and
 * registration pages through the system launcher.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;

using System.Threading.Tasks;

namespace LanneRex
{
    public class LoginViewModel : BaseViewModel
    {
        private string _email;
        public string Email
        {
            get => _email;
            set
            {
                if (string.Equals(_email, value, StringComparison.Ordinal))
                    return;

                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        private string _password;
        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal))
                    return;

                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        private bool _isPassword = true;
        public bool IsPassword
        {
            get => _isPassword;
            set
            {
                if (_isPassword == value)
                    return;

                _isPassword = value;
                // ShowPasswordIcon is computed from IsPassword and has no backing field, so its
                // change must be raised here or the bound icon would not refresh.
                OnPropertyChanged(nameof(ShowPasswordIcon));
                OnPropertyChanged(nameof(IsPassword));
            }
        }

        /// <summary>
        /// A masked password (true) gives "view", and a visible one (false) gives "view_no".
        /// </summary>
        public string ShowPasswordIcon => IsPassword ? "view" : "view_no";

        public ICommand LoginCommand => GetCommand("LoginCommand");
        public ICommand GoToCambioPasswordCommand => GetCommand("GoToCambioPasswordCommand");
        public ICommand GoToRegistrazioneCommand => GetCommand("GoToRegistrazioneCommand");
        public ICommand ToggleViewCommand => GetCommand("ToggleViewCommand");

        public LoginViewModel(Page page) : base(page)
        {
            AddCommand("LoginCommand", new Command(async () => await Login()));
            AddCommand("GoToCambioPasswordCommand", new Command(async () => await GoToCambioPassword()));
            AddCommand("GoToRegistrazioneCommand", new Command(async () => await GoToRegistrazione()));
            AddCommand("ToggleViewCommand", new Command(() => TogglePasswordView()));
        }

        /// <summary>
        /// The override is async void to match the base handler's signature. Email and Password are
        /// set only when each Settings read completes, after base.OnAppearing has already run.
        /// </summary>
        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);

            Email = await Settings.GetEmail();
            Password = await Settings.GetPassword();
        }

        private async Task Login()
        {
            // Ignores a second tap while a login is running, because IsBusy stays true until the
            // finally block.
            if (IsBusy)
                return;

            if (string.IsNullOrEmpty(Email))
            {
                await App.DisplayAlert("Inserire l'email");
                return;
            }

            if (string.IsNullOrEmpty(Password))
            {
                await App.DisplayAlert("Inserire la password");
                return;
            }

            IsBusy = true;

            try
            {
                // Settings are written only if LoginAsync returns without throwing, so a failed
                // attempt leaves the stored email and password unchanged.
                await Services.LoginAsync(Email, Password);

                await Settings.SetEmail(Email);
                await Settings.SetPassword(Password);

                // Setting MainPage replaces the root page instead of pushing a new one, so the
                // login page does not stay behind in the navigation stack.
                Application.Current.MainPage = new LoadingPage();
            }
            catch (LoginException le)
            {
                // LoginException is caught before the general Exception, so its own message is
                // shown as is; any other error is reported with the generic connection text.
                await App.DisplayAlert(le.Message);
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task GoToCambioPassword()
        {
            await Launcher.TryOpenAsync("http://web.portal.example/home?p_p_id=UserRegistrationPortlet&p_p_lifecycle=0&p_p_state=normal&p_p_mode=view&_UserRegistrationPortlet_mvcRenderCommandName=%2Fportal%2Fuser-forgot-password");
        }

        private async Task GoToRegistrazione()
        {
            await Launcher.TryOpenAsync("http://web.portal.example/home?p_p_id=UserRegistrationPortlet&p_p_lifecycle=0&p_p_state=normal&p_p_mode=view&_UserRegistrationPortlet_mvcRenderCommandName=%2Fportal%2Fuser-registration");
        }

        private void TogglePasswordView() => IsPassword = !IsPassword;
    }
}
