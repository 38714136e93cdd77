using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public static double ScreenHeight { get; set; }

        public static Logger Logger { get; } = new Logger();

        public App()
        {
            InitializeComponent();

            // LoadingPage logs in with the saved credentials, or shows the login screen.
            MainPage = new LoadingPage();
        }

        /// <summary>
        /// Shows an alert on the current page; with an accept text it has two buttons.
        /// </summary>
        public static Task DisplayAlert(string message, string title = "", string cancel = "OK", string accept = null)
        {
            var page = Current.MainPage;
            return accept == null ? page.DisplayAlert(title, message, cancel) : page.DisplayAlert(title, message, accept, cancel);
        }

        /// <summary>
        /// Asks a yes/no question and hands the answer on: true when the user chose accept.
        /// </summary>
        public static async Task DisplayQuestion(string message, string title, string accept, string cancel, Action<bool> onAnswer)
        {
            var answer = await Current.MainPage.DisplayAlert(title, message, accept, cancel);
            onAnswer?.Invoke(answer);
        }

        /// <summary>
        /// Logs the exception and, unless told otherwise, shows the user the message.
        /// </summary>
        public static async Task ReportException(Exception ex, string message, bool showAlert = true)
        {
            Logger.TrackException(ex);
            if (showAlert)
                await DisplayAlert(message);
        }

        /// <summary>
        /// Ends the session at the server, forgets the token and the saved password and shows the
        /// login screen. A failed server logout still logs the user out here.
        /// </summary>
        public static async Task LogoutAsync()
        {
            try
            {
                await Services.LogoutAsync();
            }
            catch (Exception ex)
            {
                Logger.TrackException(ex);
            }

            Services.ApiToken = null;
            SecureStorage.Remove(Settings.PasswordKey);
            Current.MainPage = new NavigationPage(new LoginPage());
        }
    }

    /// <summary>
    /// Writes the app's events and errors to the log output.
    /// </summary>
    public class Logger
    {
        public void TrackEvent(string eventName)
        {
            Trace.WriteLine($"[LanneRex] evento: {eventName}");
        }

        public void TrackException(Exception ex)
        {
            Trace.WriteLine($"[LanneRex] errore: {ex}");
        }
    }

    public static class AppSettings
    {
        /// <summary>
        /// Names of the events tracked through App.Logger.
        /// </summary>
        public static class EventoTelemetria
        {
            public const string NavigazioneDettaglioContratto = "NavigazioneDettaglioContratto";
        }
    }
}
