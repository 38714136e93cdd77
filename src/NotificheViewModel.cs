/*
 * Lists the user's notifications and keeps a badge string with the unread count. The constructor
 * starts a background count on the main thread. Each time the page appears, LoadData reloads the
 * full list, replaces the collection's contents and recomputes the count. ShowNotifiche is false
 * while a load is running and true afterwards, even when the load fails. Tapping an item opens
 * that notification's NotificaDettaglioPage.
 */
using System;
using System.Linq;
using System.Windows.Input;

using Xamarin.Essentials;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace LanneRex
{
    public class NotificheViewModel : BaseViewModel
    {
        public ObservableRangeCollection<Notifica> Notifiche { get; } = new ObservableRangeCollection<Notifica>();
        public ICommand SelectedItemCommand => GetCommand("SelectedItemCommand");

        private bool _showNotifiche;
        public bool ShowNotifiche
        {
            get => _showNotifiche;
            set
            {
                if (_showNotifiche == value)
                    return;

                _showNotifiche = value;
                OnPropertyChanged(nameof(ShowNotifiche));
            }
        }

        private string _unreadNotificationsCount;
        public string UnreadNotificationsCount
        {
            get => _unreadNotificationsCount;
            set
            {
                if (string.Equals(_unreadNotificationsCount, value, StringComparison.Ordinal))
                    return;

                _unreadNotificationsCount = value;
                OnPropertyChanged(nameof(UnreadNotificationsCount));
            }
        }

        public NotificheViewModel(Page page) : base(page)
        {
            AddCommand("SelectedItemCommand", new Command(async item =>
            {
                // The command parameter arrives as an object, and a null item is skipped before
                // the cast.
                if (item != null)
                    await OpenDetail((Notifica)item);
            }));

            // Runs without waiting, so the badge can fill before the first LoadData; an error here
            // is logged without an alert, since LoadData reports its own.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var count = (await Services.GetNotificheAsync(DataManager.UserProfile.IdUtente)).Count(x => !x.IsRead);
                    // Zero unread gives an empty string, so the badge shows nothing instead of
                    // "0"; three unread notifications give "3".
                    UnreadNotificationsCount = count > 0 ? count.ToString() : string.Empty;
                }
                catch (Exception ex)
                {
                    await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare", false);
                }
            });
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
            // IsFirstLoad becomes false once the first LoadData finishes, whatever the outcome,
            // since LoadData catches its own errors.
            IsFirstLoad = false;
        }

        internal async Task LoadData()
        {
            // A call made while another load is running returns at once without fetching anything.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                ShowNotifiche = false;

                var data = await Services.GetNotificheAsync(DataManager.UserProfile.IdUtente);
                // The collection's contents are replaced by the fresh data, so notifications
                // missing from the new result disappear from the list.
                Notifiche.ReplaceRange(data);

                var count = data.Count(x => !x.IsRead);
                UnreadNotificationsCount = count > 0 ? count.ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                // This is in finally so the list is shown again after a failed fetch too, still
                // holding whatever the collection contained before.
                ShowNotifiche = true;
                IsBusy = false;
            }
        }

        private async Task OpenDetail(Notifica notifica)
        {
            if (notifica == null)
                return;

            await Navigation.OpenPageSingleClickAsync(new NotificaDettaglioPage(notifica), nameof(OpenDetail));
        }
    }
}
