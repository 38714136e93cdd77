/*
 * Backs the account screen. It shows the current user profile's fields, read fresh from
 * DataManager.UserProfile on each binding, and offers four commands. The constructor registers
 * each command under its property's name, so GetCommand can find it. The change-customer command
 * opens a selection page; when that page closes it can refresh the profile fields and the
 * notification count, and it then pops back to the root page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class AccountViewModel : BaseViewModel
    {
        public ICommand GoToChangeCustomerCommand => GetCommand();
        public ICommand MyProfileCommand => GetCommand();
        public ICommand AddProfileCommand => GetCommand();
        public ICommand LogoutCommand => GetCommand();

        public string RagioneSociale => DataManager.UserProfile.RagioneSociale;
        public DateTime DataAttivazione => DataManager.UserProfile.DataAttivazione;
        public string CodiceCliente => DataManager.UserProfile.CodiceCliente;
        public string CodiceFiscale => DataManager.UserProfile.CodiceFiscale;

        /// <summary>
        /// True only when DataManager.Utenti holds two or more entries; Count() walks the sequence
        /// again on every read.
        /// </summary>
        public bool HasMoreThenOneUser => DataManager.Utenti.Count() > 1;

        public AccountViewModel(Page page)
            : base(page)
        {
            AddCommand(nameof(GoToChangeCustomerCommand), new Command(async () => await SelectUser()));
            AddCommand(nameof(MyProfileCommand), new Command(async () => await Navigation.OpenPageSingleClickAsync(new ProfiloUtentePage())));
            AddCommand(nameof(AddProfileCommand), new Command(async () => await Navigation.OpenPageSingleClickAsync(new NuovoProfiloPage())));
            AddCommand(nameof(LogoutCommand), new Command(() => App.LogoutAsync()));
        }

        async Task SelectUser()
        {
            var page = new SelezioneUtentePage();
            // The handler is attached before the page is opened, so it is in place when the page
            // closes. When reload is false the refresh is skipped, but the navigation still pops
            // to the root.
            page.OnClose += async reload =>
            {
                if (reload)
                {
                    OnPropertyChanged(nameof(RagioneSociale));
                    OnPropertyChanged(nameof(DataAttivazione));
                    OnPropertyChanged(nameof(CodiceCliente));
                    OnPropertyChanged(nameof(CodiceFiscale));
                    await MainTabbedPage.Instance.ReloadNotificationsCountAsync();
                }
                await Navigation.PopToRootAsync();
            };

            await Navigation.OpenPageSingleClickAsync(page);
        }
    }
}
