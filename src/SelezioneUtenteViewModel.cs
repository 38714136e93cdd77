/*
 * Lets the user switch between the accounts stored in DataManager.Utenti and moves the highlight
 * to the chosen one. The constructor builds one User item per account and marks the one whose id
 * matches the saved setting. Select loads the chosen profile, moves the highlight, stores the new
 * id and signals the close with true. User wraps one entry and derives its border color and image
 * name from IsSelected.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class SelezioneUtenteViewModel : BaseViewModel
    {
        public ObservableRangeCollection<User> Utenti { get; } = new ObservableRangeCollection<User>();

        public ICommand SelectedCommand => GetCommand("SelectedCommand");

        public User SelectedUser
        {
            get => _selectedUser;
            set
            {
                if (Equals(_selectedUser, value))
                {
                    return;
                }

                _selectedUser = value;
                OnPropertyChanged(nameof(SelectedUser));
            }
        }

        private User _selectedUser;
        public SelezioneUtenteViewModel(Page page) : base(page)
        {
            AddCommand("SelectedCommand", new Command(async () => await Select()));
            // If no account matches the saved id, no item starts highlighted.
            Utenti.AddRange(DataManager.Utenti.Select(x => new User { Id = x.IdUtente, Nome = x.RagioneSociale, CodiceCliente = x.CodiceCliente, IsSelected = x.IdUtente == Settings.LastUtenzaSelectedSuggettId }), System.Collections.Specialized.NotifyCollectionChangedAction.Add);
        }

        private async System.Threading.Tasks.Task Select()
        {

            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                // Load the new profile before the highlight and the saved id change, so a failed
                // fetch leaves both on the current account.
                DataManager.UserProfile = await Services.GetProfiloAsync(SelectedUser.Id);

                // Clearing every item before marking the chosen one leaves a single highlight,
                // even when the choice was already highlighted.
                foreach (var user in Utenti)
                {
                    user.IsSelected = false;
                }

                SelectedUser.IsSelected = true;

                this.Settings.LastUtenzaSelectedSuggettId = SelectedUser.Id;

                // OnClose gets true only after the profile and the setting are both updated; after
                // a failure the error is reported and the handler is not invoked.
                OnClose?.Invoke(true);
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
    }

    /// <summary>
    /// One selectable account in the list. Only Id, Nome, CodiceCliente and IsSelected are stored,
    /// and the other two values are computed from IsSelected.
    /// </summary>
    public class User : ObservableObject
    {
        public long Id
        {
            get => _id;
            set
            {
                if (_id == value)
                {
                    return;
                }

                _id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        public string Nome
        {
            get => _nome;
            set
            {
                if (string.Equals(_nome, value, StringComparison.Ordinal))
                {
                    return;
                }

                _nome = value;
                OnPropertyChanged(nameof(Nome));
            }
        }

        public string CodiceCliente
        {
            get => _codiceCliente;
            set
            {
                if (string.Equals(_codiceCliente, value, StringComparison.Ordinal))
                {
                    return;
                }

                _codiceCliente = value;
                OnPropertyChanged(nameof(CodiceCliente));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                // BorderColor and Image have no fields of their own, so this setter raises their
                // change notifications too; without that the bound view would keep the old color
                // and image.
                OnPropertyChanged(nameof(BorderColor));
                OnPropertyChanged(nameof(Image));
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// White when not selected, a fixed hex color when selected.
        /// </summary>
        public Color BorderColor
        {
            get
            {
                if (!IsSelected)
                {
                    return Color.White;
                }

                return Color.FromHex("#31287d");
            }
        }

        /// <summary>
        /// Names the image resource to show, one name for each IsSelected state.
        /// </summary>
        public string Image
        {
            get
            {
                if (!IsSelected)
                {
                    return "cliente_off";
                }

                return "cliente_on";
            }
        }

        private long _id;
        private string _nome;
        private string _codiceCliente;
        private bool _isSelected;
    }
}
