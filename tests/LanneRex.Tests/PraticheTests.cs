/*
 * Covers the requests tab: the list shows only the logged-in profile's tickets, and the filter
 * popup narrows it by address and by supply. Each detail page shows its category, state and
 * contract, and a new complaint, once sent, is checked in Store and then in the list. VediTicket
 * polls the rendered list until it shows exactly the expected tickets in order.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>The requests tab and a new information or complaint request.</summary>
    public class PraticheTests : AppTest
    {
        [Fact]
        public void Pratiche()
        {
            Accedi();
            Phone.Do("tab 4");
            Vedi("TK-2026-000005");
            foreach (var ticket in new[] { "TK-2026-000001", "TK-2026-000002", "TK-2026-000003", "TK-2025-000004" })
                Assert.Contains(ticket, Phone.Screen);
            Assert.DoesNotContain("TK-2026-000006", Phone.Screen); // the other customer profile's

            // The popup hides the list while it is open.
            Tocca("filtri");
            Vedi("FORNITURA");
            Tocca("ANNULLA");
            // Seeing the list again after cancelling confirms the popup has closed.
            Vedi("TK-2026-000005");

            Tocca("filtri");
            Tocca("APPLICA"); // nothing chosen: stays open
            Assert.Contains("FORNITURA", Phone.Screen);

            // The addresses of the whole list, each once (the request without one adds none).
            Phone.Do($"tap {Phone.RenderTargets().Targets.First(t => t.Text.Contains("freccia_giu")).Number}");
            Assert.Contains("{0: Via Roma 10, 00184 Roma | 1: Via Garibaldi 5, 00153 Roma | 2: Via Tuscolana 200, 00181 Roma}", Phone.Screen);
            Phone.Do("pick 1 0");
            Tocca("APPLICA");
            // Address 0 leaves two tickets, in the order shown.
            VediTicket("TK-2026-000005", "TK-2026-000001");

            Tocca("filtri");
            // The last arrow target is the supply picker.
            Phone.Do($"tap {Phone.RenderTargets().Targets.Last(t => t.Text.Contains("freccia_giu")).Number}");
            Phone.Do("pick 1 2"); // Gas
            Tocca("APPLICA");
            VediTicket("TK-2026-000002");

            Scegli("TK-2026-000002");
            Vedi("La bolletta di ottobre riporta consumi stimati troppo alti.");
            // The detail shows the category, a suspended state and the contract code.
            Assert.Contains("Fatturazione", Phone.Screen);
            Assert.Contains("SOSPESA", Phone.Screen);
            Assert.Contains("CTR-2021-102", Phone.Screen);

            Phone.Do("back");
            Vedi("TK-2026-000003");
            Scegli("TK-2026-000003");
            Vedi("Come posso ricevere le bollette via email?");
            Assert.Contains("CHIUSA", Phone.Screen);
            Assert.Contains("POSITIVO", Phone.Screen);
            // This information request's detail has no contract number row.
            Assert.DoesNotContain("NUMERO CONTRATTO", Phone.Screen);
        }

        /// <summary>Waits until the list shows just these tickets, in order.</summary>
        void VediTicket(params string[] ticket)
        {
            // voci is assigned inside the lambda, so a failure message shows the last list that
            // was read, not the expected one.
            string[] voci = null;
            // SequenceEqual requires the same tickets, the same count and the same order. Each
            // item's ticket code is taken with a regex from its rendered text.
            Assert.True(SpinWait.SpinUntil(() => (voci = Phone.RenderTargets().Targets.Where(t => t.Kind == "item")
                .Select(t => Regex.Match(t.Text, @"TK-\d+-\d+").Value).ToArray()).SequenceEqual(ticket), TimeSpan.FromSeconds(15)),
                $"the list showed {string.Join(", ", voci)}:\n{Phone.Screen}");
        }

        [Fact]
        public void NuovaPratica()
        {
            Accedi();
            Phone.Do("tab 4");
            Vedi("TK-2026-000005");
            Tocca("piu");
            Vedi("Informazioni e reclami");

            Tocca("Richiesta di informazioni"); // the TIPOLOGIA RICHIESTA picker
            Phone.Do("pick 1 1");               // Reclamo
            Tocca("freccia_giu");               // the TIPO PRATICA picker, now with the complaint types
            Phone.Do("pick 1 0");               // Fatturazione
            // The consent switch is turned on before sending.
            Phone.Do($"toggle {Phone.Find("switch")}");
            Tocca("INVIA RICHIESTA");
            // An empty message is rejected even with every picker set.
            Avviso("Scrivere un messaggio");

            Scrivi("editor", "La bolletta di novembre è arrivata due volte.");
            Tocca("INVIA RICHIESTA");
            Avviso("Richiesta inviata con successo");

            string ticket;
            lock (Store.Sync)
            {
                // The new request gets id 7 on the first profile.
                var pratica = Store.Profiles.Single(p => p.IdUtente == 5).Pratiche.Single(p => p.IdPratica == 7);
                Assert.Equal("Reclamo", pratica.TipologiaRichiesta);
                Assert.Equal("Fatturazione", pratica.TipoPratica);
                // The stored body is the typed text plus a line with the reply address taken from
                // the profile.
                Assert.Equal("La bolletta di novembre è arrivata due volte.\n(Risposta a: mario.rossi@example.com)", pratica.CorpoMessaggio);
                ticket = pratica.CodiceTicket;
            }
            // The ticket code the server assigned must show up in the list.
            Vedi(ticket);
            // After sending, the app is back on the requests page.
            Assert.Contains("Pratiche (PratichePage)", Phone.Screen);
        }
    }
}
