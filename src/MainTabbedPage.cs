/*
 * Builds the main tab bar and keeps the latest instance in a static property, so other code can
 * switch tabs or refresh the notification count. ChangeTab indexes Children by the Section value,
 * so the order of the Add calls must match Section's numbering.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanneRex
{
    /// <summary>
    /// The main tabs, in Section order. The Notifiche tab shows the unread count.
    /// </summary>
    public class MainTabbedPage : TabbedPage
    {
        public static MainTabbedPage Instance { get; private set; }

        private readonly NotifichePage _notifichePage = new NotifichePage { IconImageSource = "notifiche" };

        public MainTabbedPage()
        {
            // Each new instance replaces the previous one here.
            Instance = this;
            BarTextColor = Color.FromHex("#312b7b");
            NavigationPage.SetHasNavigationBar(this, false);

            Children.Add(new DashboardPage { Title = "Home", IconImageSource = "home" });
            Children.Add(new BollettePage { Title = "Bollette", IconImageSource = "bollette" });
            Children.Add(new ContrattiPage { Title = "Contratti", IconImageSource = "contratti" });
            Children.Add(new PratichePage { Title = "Pratiche", IconImageSource = "pratiche" });
            // Binds to the existing view model, so a count of 3 shows as "Notifiche 3".
            _notifichePage.SetBinding(TitleProperty, new Binding(nameof(NotificheViewModel.UnreadNotificationsCount), source: _notifichePage.ViewModel, stringFormat: "Notifiche {0}"));
            Children.Add(_notifichePage);
        }

        public void ChangeTab(Section section)
        {
            // A Section value past the last tab throws from the Children indexer.
            CurrentPage = Children[(int)section];
        }

        public Task ReloadNotificationsCountAsync() => _notifichePage.ViewModel.LoadData();
    }
}
