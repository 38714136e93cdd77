using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanneRex
{
    public static class NavigationExtensions
    {
        private static readonly HashSet<string> _inCorso = new HashSet<string>();

        /// <summary>
        /// Pushes the page unless a push under the same key is still running, so a double tap
        /// opens it once.
        /// </summary>
        public static async Task OpenPageSingleClickAsync(this INavigation navigation, Page page, [CallerMemberName] string key = "")
        {
            if (!_inCorso.Add(key))
                return;

            try
            {
                await navigation.PushAsync(page);
            }
            finally
            {
                _inCorso.Remove(key);
            }
        }
    }

    public class LoginException : System.Exception
    {
        public LoginException(string message) : base(message)
        {
        }
    }

    public static class DetailsContrattoExt
    {
        /// <summary>
        /// Closes the contract detail: pops it from the main navigation.
        /// </summary>
        public static System.Windows.Input.ICommand CloseDetailsCommand { get; } =
            new Command(async () => await Application.Current.MainPage.Navigation.PopAsync());
    }
}
