/*
 * Drives the signed-in app through notifications, customer switching, profile editing, adding a
 * customer and logging out. Each step is checked both on the phone screen and in the server's
 * Store. In this file Store is read or changed only under Store.Sync, because the server may be
 * answering the app while the test touches the same lists.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>Notifications, the account page, my profile, adding a customer profile, log out.</summary>
    public class AccountTests : AppTest
    {
        /// <summary>
        /// Searches every profile's notifications for the id and returns its read flag. Single
        /// throws if the id is missing or appears twice, so that fails the test instead of
        /// returning false.
        /// </summary>
        bool Letta(int id)
        {
            lock (Store.Sync)
                return Store.Profiles.SelectMany(p => p.Notifiche).Single(n => n.Id == id).Letta;
        }

        [Fact]
        public void Notifiche()
        {
            Accedi();
            // The number after the tab label counts unread notifications: it reads 3 here, 2 after
            // the first is opened and 1 after the second.
            Vedi("5 Notifiche 3");
            Phone.Do("tab 5");
            Vedi("Bolletta in scadenza");

            Scegli("Bolletta in scadenza");
            Vedi("La bolletta n. FT2026/000311 di € 148,37 scade il 28/12/2026.");
            // The read mark reaches the server asynchronously, so the flag is polled for up to ten
            // seconds instead of read once.
            Assert.True(SpinWait.SpinUntil(() => Letta(1), TimeSpan.FromSeconds(10)), "notification 1 not marked read at the server");
            Tocca("VAI AL DETTAGLIO");
            Vedi("Bolletta n° 5-2026-000311");
            Assert.Contains("DATA DI EMISSIONE", Phone.Screen);
            Phone.Do("back");
            Phone.Do("back");
            Vedi("Notifiche 2");

            Scegli("Periodo di autolettura");
            Vedi("È aperto il periodo di autolettura per il contratto gas CTR-2021-102.");
            Assert.True(SpinWait.SpinUntil(() => Letta(3), TimeSpan.FromSeconds(10)), "notification 3 not marked read at the server");
            Tocca("VAI AL DETTAGLIO");
            Vedi("MATRICOLA CONTATORE");
            Assert.Contains("Via Garibaldi 5, 00153 Roma", Phone.Screen);
            Phone.Do("back");
            Phone.Do("back");
            Vedi("Notifiche 1");

            // The badge's request fails while the tabs are built: the app goes on without crashing.
            lock (Store.Sync)
                Store.Profiles.Single(p => p.IdUtente == 5).Notifiche = null;
            Riavvia();
            Vedi("Ultima bolletta");
            // Waiting for the screen to settle gives a late failure of the badge request time to
            // appear in Phone.Errors before that list is checked.
            Phone.Settled(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(15));
            Assert.Empty(Phone.Errors);
        }

        [Fact]
        public void Account()
        {
            Accedi();
            Phone.Do("tab 3");
            Tocca("Mario Rossi"); // the header
            Vedi("CODICE FISCALE");
            Assert.Contains("RSSMRA80A01H501U", Phone.Screen);
            Assert.Contains("01/03/2018", Phone.Screen);
            // The newlines around the code make the check match the whole value 5, not a longer
            // code that merely contains that digit.
            Assert.Contains("CODICE CLIENTE\n5\n", Phone.Screen);

            // A customer with no contracts: the previous one's contract and self-readings go.
            lock (Store.Sync)
                Store.Profiles.Single(p => p.IdUtente == 6).Contratti.Clear();
            Tocca("CAMBIA CLIENTE");
            Scegli("Rossi Costruzioni");
            Vedi("FT2026/000331");
            // Switching customers lands on the dashboard, which now lists the other customer's
            // bill and not the first one's.
            Assert.Contains("Home (DashboardPage)", Phone.Screen);
            Assert.DoesNotContain("FT2026/000311", Phone.Screen);
            Vedi("Nessun contratto");
            Assert.DoesNotContain("Contratto 201/LUCE 202/GAS", Phone.Screen);
            Assert.DoesNotContain("ESEGUI AUTOLETTURA", Phone.Screen);

            Tocca("Rossi Costruzioni S.r.l."); // the header
            Vedi("CODICE FISCALE");
            Assert.Contains("01234567890", Phone.Screen);
            Assert.Contains("15/06/2020", Phone.Screen);
            Assert.Contains("CODICE CLIENTE\n6\n", Phone.Screen);

            Tocca("CAMBIA CLIENTE");
            Scegli("Mario Rossi");
            Vedi("Contratto 201/LUCE 202/GAS");
            Assert.DoesNotContain("Nessun contratto", Phone.Screen);
        }

        [Fact]
        public void MioProfilo()
        {
            Accedi();
            Tocca("Mario Rossi");
            Tocca("IL MIO PROFILO");
            Vedi("0612345678");
            Scrivi("0612345678", "0698765432");
            Scrivi("3331234567", "3470001122");
            // [3] PASSWORD, [4] CONFERMA PASSWORD
            Phone.Do("type 3 Nuova2026!");
            // The confirmation differs from the new password by one character, so saving must be
            // refused.
            Phone.Do("type 4 Nuova2025!");
            Tocca("SALVA");
            Avviso("La password non coincide");

            Phone.Do("type 4 Nuova2026!");
            Tocca("SALVA");
            Vedi("AccountPage");
            lock (Store.Sync)
            {
                var account = Store.Accounts.Single(a => a.Email == Email);
                Assert.Equal("0698765432", account.Telefono);
                Assert.Equal("3470001122", account.Cellulare);
                Assert.Equal("Nuova2026!", account.Password);
            }
            Tocca("IL MIO PROFILO");
            Vedi("0698765432");

            Phone.Do("back");
            Tocca("LOGOUT");
            Vedi("ACCEDI");
            // Only the password is typed, so this login relies on the email still being in the
            // form after logout and on the server accepting the new password.
            Scrivi("Password", "Nuova2026!");
            Tocca("ACCEDI");
            Vedi("Ultima bolletta");
        }

        [Fact]
        public void AggiungiCliente()
        {
            Accedi();
            Tocca("Mario Rossi");
            Tocca("AGGIUNGI CLIENTE");
            Vedi("Aggiungi profilo");
            // [1] CODICE FISCALE, [2] PARTITA IVA, [3] CODICE CLIENTE
            Phone.Do("type 3 7");
            Tocca("SALVA");
            Avviso("Specificare il Codice Fiscale o la Partita IVA");

            // This tax code is the one shown for customer 5, so it cannot match customer code 7.
            Phone.Do("type 1 RSSMRA80A01H501U");
            Tocca("SALVA");
            Avviso("Codice fiscale o partita IVA non corrispondono al codice cliente");

            // Typing with no text clears field 1, so only the VAT number is sent.
            Phone.Do("type 1");
            Phone.Do("type 2 09876543210");
            Tocca("SALVA");
            Avviso("Utente aggiunto");
            Vedi("AccountPage");
            // The new customer is appended after the two seeded ones, giving 5, 6, 7 in that
            // order.
            lock (Store.Sync)
                Assert.Equal(new long[] { 5, 6, 7 }, Store.Accounts.Single(a => a.Email == Email).Profili);

            Tocca("CAMBIA CLIENTE");
            Vedi("Anna Bianchi");
            Assert.Equal(3, Phone.RenderTargets().Targets.Count(t => t.Kind == "item"));
        }

        [Fact]
        public void Logout()
        {
            Accedi();
            var token = Phone.Invoke(() => Services.ApiToken);
            Phone.Do("tab 2");
            Tocca("Mario Rossi");
            Tocca("LOGOUT");
            Vedi("ACCEDI");
            lock (Store.Sync)
                Assert.DoesNotContain(token, Store.Tokens.Keys);
            // Logout also removes the saved password, so the restart below must stop at the login
            // screen with the password entry empty.
            Assert.Null(Phone.Invoke(() => Settings.GetPassword().Result));

            Riavvia();
            Vedi("ACCEDI");
            Assert.Contains("entry (Password): _", Phone.Screen);
        }
    }
}
