/*
 * Walks the login form through its alerts in order (missing email, missing password, then a wrong
 * password) before a correct login reaches the dashboard and leaves both credentials stored in
 * Settings.
 */
using System;
using System.Linq;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>Start, log in, portal links of the login screen.</summary>
    public class AccessoTests : AppTest
    {
        [Fact]
        public void Login()
        {
            Vedi("ACCEDI");
            Tocca("ACCEDI");
            Avviso("Inserire l'email");

            Scrivi("Email", Email);
            Tocca("ACCEDI");
            Avviso("Inserire la password");

            Scrivi("Password", "sbagliata");
            // The password entry hides typed text until the target labelled view is tapped.
            Assert.DoesNotContain("sbagliata", Phone.Screen);
            Tocca("view");
            Vedi("sbagliata");
            Tocca("ACCEDI");
            Avviso("Email o password errati");

            Scrivi("Password", Password);
            Tocca("ACCEDI");
            Vedi("Ultima bolletta");
            Assert.Equal(Email, Phone.Invoke(() => Settings.GetEmail().Result));
            Assert.Equal(Password, Phone.Invoke(() => Settings.GetPassword().Result));
        }
    }
}
