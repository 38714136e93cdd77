using System.Threading.Tasks;
using Xamarin.Essentials;

namespace LanneRex
{
    /// <summary>
    /// Settings kept on the device: the selected customer profile in Preferences, the saved
    /// credentials in Preferences (email) and SecureStorage (password).
    /// </summary>
    public class Settings : ObservableObject
    {
        public const string EmailKey = "Email";
        public const string PasswordKey = "Password";

        public static Settings Current { get; } = new Settings();

        /// <summary>
        /// -1 until a profile has been selected.
        /// </summary>
        public long LastUtenzaSelectedSuggettId
        {
            get => Preferences.Get(nameof(LastUtenzaSelectedSuggettId), -1L);
            set
            {
                if (LastUtenzaSelectedSuggettId == value)
                    return;

                Preferences.Set(nameof(LastUtenzaSelectedSuggettId), value);
                OnPropertyChanged(nameof(LastUtenzaSelectedSuggettId));
            }
        }

        public static Task<string> GetEmail() => Task.FromResult(Preferences.Get(EmailKey, null));

        public static Task SetEmail(string email)
        {
            Preferences.Set(EmailKey, email);
            return Task.CompletedTask;
        }

        public static Task<string> GetPassword() => SecureStorage.GetAsync(PasswordKey);

        public static Task SetPassword(string password) => SecureStorage.SetAsync(PasswordKey, password);
    }
}
