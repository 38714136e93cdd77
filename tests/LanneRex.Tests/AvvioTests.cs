using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>Start, portal links and the rules they and the bill pages rest on.</summary>
    public class AvvioTests : AppTest
    {
        [Fact]
        public void Avvio()
        {
            Vedi("ACCEDI");
            Assert.IsType<LoginPage>(Phone.VisiblePage);
            Accedi();

            // Changed at the server meanwhile: the restart must load the account and profile afresh.
            lock (Store.Sync)
            {
                Store.Accounts.Single().Cellulare = "3470000000";
                Store.Profiles.Single(p => p.IdUtente == 5).Telefono = "0699999999";
            }
            Riavvia();
            Vedi("Bolletta n° FT2026/000311");
            Assert.Contains("1 Home*", Phone.Screen);
            Assert.Equal((Email, "3470000000"), Phone.Invoke(() => (DataManager.Account.Email, DataManager.Account.Cellulare)));
            Assert.Equal((5L, "0699999999"), Phone.Invoke(() => (DataManager.UserProfile.IdUtente, DataManager.UserProfile.Telefono)));

            lock (Store.Sync)
                Store.Accounts.Single().Password = "Cambiata1!";
            Riavvia();
            Avviso("Si è verificato un errore, controllare la connessione e riprovare");
            Vedi("ACCEDI");
            Assert.IsType<LoginPage>(Phone.VisiblePage);
        }

        [Fact]
        public void LinkDelPortale()
        {
            Vedi("ACCEDI");
            Tocca("Password dimenticata?");
            Tocca("Non sei registrato? Registrati");
            Accedi();
            Phone.Do("tab 2");
            Vedi("FT2026/000254");
            Scegli("FT2026/000254");
            Tocca("RATEIZZA");
            Vedi("Leggi le condizioni di rateizzazione");
            Tocca("Leggi le condizioni di rateizzazione");

            Assert.Collection(Phone.OpenedItems,
                link => Assert.Contains("user-forgot-password", link),
                link => Assert.Contains("user-registration", link),
                link => Assert.Equal("https://web.fornitore.example/condizione-di-rateizzazione", link));
        }

        /// <summary>LoadingPage: a negative or unknown saved profile id falls back to the first profile and is stored.</summary>
        [Fact]
        public void ProfiloSalvatoNegativoOSconosciuto()
        {
            Accedi();
            foreach (var salvato in new[] { -3L, 999L })
            {
                SalvaProfilo(salvato);
                Riavvia();
                Vedi("Bolletta n° FT2026/000311");
                Assert.Equal(5L, Phone.Invoke(() => Settings.Current.LastUtenzaSelectedSuggettId));
                Assert.Equal(5L, Phone.Invoke(() => DataManager.UserProfile.IdUtente));
            }

            SalvaProfilo(6);
            Riavvia();
            Vedi("Bolletta n° FT2026/000331");
            Assert.Equal(6L, Phone.Invoke(() => DataManager.UserProfile.IdUtente));
        }

        /// <summary>
        /// Writes the saved id where Settings keeps it. The Settings setter would also tell the
        /// running dashboard to reload with the bad id, which is not what a restart is about.
        /// </summary>
        void SalvaProfilo(long id) =>
            Phone.Invoke(() => { Preferences.Set(nameof(Settings.LastUtenzaSelectedSuggettId), id); return id; });

        /// <summary>NavigationExtensions: one push per key while it runs; another key pushes; the key is free again after.</summary>
        [Fact]
        public void UnaSolaAperturaPerChiave()
        {
            var navigazione = new NavigazioneLenta();
            Assert.Equal(2, Phone.Invoke(() =>
            {
                _ = navigazione.OpenPageSingleClickAsync(new ContentPage(), "Apri");
                _ = navigazione.OpenPageSingleClickAsync(new ContentPage(), "Apri");
                _ = navigazione.OpenPageSingleClickAsync(new ContentPage(), "AltraPagina");
                return navigazione.Aperte.Count;
            }));

            Phone.Invoke(() => { navigazione.Fine.SetResult(true); return 0; });
            Phone.WaitIdle();
            Assert.Equal(3, Phone.Invoke(() =>
            {
                _ = navigazione.OpenPageSingleClickAsync(new ContentPage(), "Apri");
                return navigazione.Aperte.Count;
            }));
        }

        /// <summary>A navigation whose pushes stay running until Fine is completed.</summary>
        class NavigazioneLenta : NavigationProxy
        {
            public readonly List<Page> Aperte = new List<Page>();
            public readonly TaskCompletionSource<bool> Fine = new TaskCompletionSource<bool>();

            protected override Task OnPushAsync(Page page, bool animated)
            {
                Aperte.Add(page);
                return Fine.Task;
            }
        }

        /// <summary>Services: an unknown token is refused (401) and raises; a wrong password raises LoginException with the server's message.</summary>
        [Fact]
        public void ErroriDeiServizi()
        {
            Services.ApiToken = Guid.NewGuid().ToString();
            Assert.ThrowsAny<Exception>(() => Services.GetUtenzeAsync().GetAwaiter().GetResult());
            Assert.ThrowsAny<Exception>(() => Services.SendRateizzazioneAsync(5, "5-2026-000254").GetAwaiter().GetResult());
            lock (Store.Sync)
                Assert.Equal(5, Store.Profiles.Single(p => p.IdUtente == 5).Pratiche.Count);

            var errore = Assert.Throws<LoginException>(() => Services.LoginAsync(Email, "sbagliata").GetAwaiter().GetResult());
            Assert.Equal("Email o password errati", errore.Message);
            Assert.Null(Services.ApiToken);

            Services.LoginAsync(Email, Password).GetAwaiter().GetResult();
            Assert.Equal(new long[] { 5, 6 }, Services.GetUtenzeAsync().GetAwaiter().GetResult().Select(u => u.IdUtente));
        }

        /// <summary>ClicPayServices.CreatePaymentRequestAsync: +39 added when missing, no number means EMAIL, amount with two decimals and a dot.</summary>
        [Fact]
        public void RichiestaDiPagamento()
        {
            string Crea(string telefono, double importo) => Phone.Invoke(() => ClicPayServices.CreatePaymentRequestAsync(
                "Mario Rossi", telefono, Email, "Pagamento", importo, 5, "FT2026/000311", "302611000003110005")).GetAwaiter().GetResult();

            var id = new[] { Crea("3331234567", 148.37), Crea("+393479876543", 1240.5), Crea(null, 86.4) };

            lock (Store.Sync)
            {
                Assert.Equal(id, Store.Payments.Select(p => p.Id));
                Assert.Equal(new (string, string, string)[]
                {
                    ("+393331234567", "SMS", "148.37"),
                    ("+393479876543", "SMS", "1240.50"),
                    (null, "EMAIL", "86.40"),
                }, Store.Payments.Select(p => ((string)p.Request["smartphone"], (string)p.Request["operation_type"], (string)p.Request["amount"])));
            }
        }
    }
}
