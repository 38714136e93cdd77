/*
 * Startup screen that reads the stored credentials and either sends the user to the login page or
 * logs in, loads shared data into DataManager and opens the main tabbed page. LoadDati fetches
 * users and lookups together, picks a valid selected user id and loads both profiles. It then
 * subscribes to setting changes so that switching user refreshes the dashboard. A failure during
 * login or loading reports the error and falls back to login.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPage : ContentPage
    {
        public LoadingPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            string email = await Settings.GetEmail();
            string password = await Settings.GetPassword();

            // If either credential is missing, the network is never contacted.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                Application.Current.MainPage = new NavigationPage(new LoginPage());
            }
            else
            {
                try
                {
                    await Services.LoginAsync(email, password);

                    // Credentials are saved again only after LoginAsync returns without throwing.
                    await Settings.SetEmail(email);
                    await Settings.SetPassword(password);

                    await LoadDati();

                    Application.Current.MainPage = new NavigationPage(new MainTabbedPage())
                    {
                        BarTextColor = Color.FromHex("#312b7b")
                    };
                }
                catch (Exception ex)
                {
                    await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare", true);

                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                }
            }
        }

        private static async Task LoadDati()
        {
            var utenzeTask = Services.GetUtenzeAsync();
            var lookupsTask = Services.GetLookupsAsync();

            // Both requests run at once, and WhenAll rethrows if either fails, so the Result reads
            // below never block.
            await Task.WhenAll(utenzeTask, lookupsTask);

            DataManager.Utenti = utenzeTask.Result;
            DataManager.Lookups = lookupsTask.Result;

            long selectedId = Settings.Current.LastUtenzaSelectedSuggettId;

            // A negative stored id, or one no longer in the list, falls back to the first user and
            // is saved; on an empty list First throws, ending in the catch above.
            if (selectedId < 0 || !DataManager.Utenti.Any(x => x.IdUtente == selectedId))
            {
                selectedId = DataManager.Utenti.First().IdUtente;
                Settings.Current.LastUtenzaSelectedSuggettId = selectedId;
            }

            DataManager.UserProfile = await Services.GetProfiloAsync(selectedId);
            DataManager.Account = await Services.GetProfiloPrincipaleAsync();

            // When the selected user changes, the dashboard reloads if shown, otherwise its tab is
            // selected.
            Settings.Current.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == nameof(Settings.LastUtenzaSelectedSuggettId))
                {
                    if (MainTabbedPage.Instance.CurrentPage is DashboardPage dashboardPage)
                    {
                        await dashboardPage.ForceReload();
                    }
                    else
                    {
                        MainTabbedPage.Instance.ChangeTab(Section.Dashboard);
                    }

                    // CurrentPage is read after any tab change, so this pops that tab's stack.
                    await MainTabbedPage.Instance.CurrentPage.Navigation.PopToRootAsync();
                }
            };

        }
    }
}
