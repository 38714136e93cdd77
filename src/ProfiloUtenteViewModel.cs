/*
 * Edits the main account's profile. On appearance the fields are copied from the cached account.
 * Save sends them with an optional new password, then refreshes the cache from the server before
 * closing the page. Password and ConfermaPassword are never loaded, so they start empty and only
 * matter once the user types a new password. CheckFields must pass before IsBusy is set and the
 * request goes out.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class ProfiloUtenteViewModel : BaseViewModel
    {
        public ICommand SaveCommand => GetCommand("SaveCommand");

        public long IdUtente
        {
            get => _idUtente;
            set
            {
                if (_idUtente == value)
                {
                    return;
                }

                _idUtente = value;

                OnPropertyChanged(nameof(IdUtente));
            }
        }

        /// <summary>
        /// Setters compare with ordinal string equality, so only an exact change of characters
        /// raises PropertyChanged; null to null raises nothing.
        /// </summary>
        public string CodiceFiscale
        {
            get => _codiceFiscale;
            set
            {
                if (string.Equals(_codiceFiscale, value, StringComparison.Ordinal))
                {
                    return;
                }

                _codiceFiscale = value;
                OnPropertyChanged(nameof(CodiceFiscale));
            }
        }

        public string Telefono
        {
            get => _telefono;
            set
            {
                if (string.Equals(_telefono, value, StringComparison.Ordinal))
                {
                    return;
                }

                _telefono = value;
                OnPropertyChanged(nameof(Telefono));
            }
        }

        public string Cellulare
        {
            get => _cellulare;
            set
            {
                if (string.Equals(_cellulare, value, StringComparison.Ordinal))
                {
                    return;
                }

                _cellulare = value;
                OnPropertyChanged(nameof(Cellulare));
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (string.Equals(_email, value, StringComparison.Ordinal))
                {
                    return;
                }

                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }
        /// <summary>
        /// Sent as is to SaveProfiloPrincipaleAsync, even when left null or empty.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal))
                {
                    return;
                }

                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public string ConfermaPassword
        {
            get => _confermaPassword;
            set
            {
                if (string.Equals(_confermaPassword, value, StringComparison.Ordinal))
                {
                    return;
                }

                _confermaPassword = value;
                OnPropertyChanged(nameof(ConfermaPassword));
            }
        }

        private long _idUtente;
        private string _codiceFiscale;
        private string _telefono;
        private string _cellulare;
        private string _email;
        private string _password;
        private string _confermaPassword;

        public ProfiloUtenteViewModel(Page page) : base(page)
        {
            AddCommand("SaveCommand", new Command(async () => await Save()));
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            // Reloads on every appearance, so unsaved edits to the loaded fields are replaced by
            // the cached account when the page reappears.
            await LoadData();
        }

        private async Task LoadData()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                // Values come from the cached DataManager.Account, not from a server call, so they
                // show what was last stored there.
                IdUtente = DataManager.Account.IdUtente;
                CodiceFiscale = DataManager.Account.CodiceFiscale;
                Telefono = DataManager.Account.Telefono;
                Cellulare = DataManager.Account.Cellulare;
                Email = DataManager.Account.Email;
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task Save()
        {
            if (IsBusy)
            {
                return;
            }

            // Validation runs before IsBusy is set, so a rejected form leaves the page free for
            // another try.
            if (!await CheckFields())
            {
                return;
            }

            IsBusy = true;

            try
            {
                await Services.SaveProfiloPrincipaleAsync(IdUtente, CodiceFiscale, Telefono, Cellulare, Email, Password);
                // The account is fetched again after saving, so the cache holds the server's copy
                // rather than the typed values. The page closes only when both calls succeed.
                DataManager.Account = await Services.GetProfiloPrincipaleAsync();
                await Navigation.PopAsync();
            }
            catch (Exception exception)
            {
                await App.ReportException(exception, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task<bool> CheckFields()
        {
            // An empty password skips the check. Otherwise the confirmation must match exactly, so
            // "abc" against "abc " fails.
            if (!string.IsNullOrEmpty(Password) && Password != ConfermaPassword)
            {
                await App.DisplayAlert("La password non coincide", "", "OK");
                return false;
            }
            return true;
        }
    }
}
