/*
 * Logs in with the seed account and checks the dashboard, the bill list and its state filter, bill
 * detail with its PDFs, payment by SMS link and instalment requests. Results are read from both
 * the rendered screen text and the server's Store. Screen text is matched as label and value lines
 * joined by newlines. Waits poll with a time limit so that asynchronous loading and server calls
 * can finish. The private helpers turn visible text into target numbers for tap and pick commands,
 * and wait for lists or opened files to reach an expected state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>Dashboard, bills and their filter, bill detail and PDFs, payment, instalments.</summary>
    public class BolletteTests : AppTest
    {
        [Fact]
        public void Dashboard()
        {
            // The Luce e Gas contract 101 (gas detail 202) is in its self-reading period as well as gas contract 102.
            lock (Store.Sync)
                Store.Profiles.Single(p => p.IdUtente == 5).Contratti.Single(c => c.IdContratto == 101).IsPeriodoAutolettura = true;
            Accedi();

            // The bill card's fields appear on one line joined by middle dots.
            Vedi("Bolletta n° FT2026/000311 · 148,37€ · SCADENZA 28/12/2026 · DA PAGARE");
            Vedi("Contratto 201/LUCE 202/GAS");
            var schermo = Phone.Screen;
            Assert.Contains("LUCE E GAS\nContratto 201/LUCE 202/GAS\nATTIVO", schermo);
            Assert.Contains("Contratto 101\nVia Roma 10, 00184 Roma", schermo);
            Assert.Contains("Contratto 102\nVia Garibaldi 5, 00153 Roma", schermo);
            // Contract 101, forced into its self-reading period above, and contract 102 each show
            // a button, giving two.
            Assert.Equal(2, Regex.Matches(schermo, "ESEGUI AUTOLETTURA").Count);

            Tocca("Bolletta n° FT2026/000311");
            Vedi("Bolletta n° 5-2026-000311");
            Assert.IsType<BollettaDettaglioPage>(Phone.VisiblePage);
            Phone.Do("back");

            Tocca("TUTTE LE BOLLETTE");
            Vedi("Bollette e pagamenti");
            // The asterisk marks the selected tab, and tab 1 returns to the dashboard.
            Assert.Contains("2 Bollette*", Phone.Screen);
            Phone.Do("tab 1");
            Tocca("TUTTI I CONTRATTI");
            Assert.Contains("3 Contratti*", Phone.Screen);
            Phone.Do("tab 1");

            Vedi("ESEGUI AUTOLETTURA");
            // The buttons are taken in screen order. The second one's page shows the Via Garibaldi
            // address of contract 102.
            ToccaIl(1, "ESEGUI AUTOLETTURA");
            Vedi("PDR 00881234567890");
            Assert.IsType<EseguiAutoletturaPage>(Phone.VisiblePage);
            Phone.Do("back");
            Vedi("ESEGUI AUTOLETTURA");
            Phone.Settled(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(15));
            ToccaIl(2, "ESEGUI AUTOLETTURA");
            Vedi("PDR 00887766554433");
            Assert.Contains("Via Garibaldi 5, 00153 Roma", Phone.Screen);

            // With the connection gone, the tap reports the error instead of crashing the app.
            Phone.Do("back");
            Vedi("ESEGUI AUTOLETTURA");
            Phone.Settled(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(15));
            // Stopping the server makes the app's request for the self-reading page fail.
            Server.StopAsync().GetAwaiter().GetResult();
            ToccaIl(2, "ESEGUI AUTOLETTURA");
            Avviso("Si è verificato un errore, controllare la connessione e riprovare");
            // The failure must surface only as the alert, with nothing recorded in Phone.Errors.
            Assert.Empty(Phone.Errors);
        }

        [Fact]
        public void Bollette()
        {
            // The expected order of the unfiltered list, descending by number. The last three are
            // the paid ones.
            var tutte = new[] { "FT2026/000311", "FT2026/000254", "FT2026/000198", "FT2026/000102", "FT2024/000920" };
            var pagate = new[] { "FT2026/000198", "FT2026/000102", "FT2024/000920" };
            Accedi();
            Phone.Do("tab 2");
            VediBollette(tutte);
            Assert.Contains("GAS · Bolletta n° FT2026/000254 · 291,36€ · SCADENZA · 05/11/2026 · SCADUTA", Phone.Screen);

            Tocca("image filtri");
            // Applying without choosing a state leaves the popup open.
            Tocca("APPLICA");
            Assert.Contains("popup FiltriBollettePopupPage", Phone.Screen);

            // ANNULLA closes that popup so the filters below start from a fresh open.
            Tocca("ANNULLA");
            Filtra("Scaduta");
            VediBollette("FT2026/000254");

            Filtra("Pagata");
            VediBollette(pagate);

            // Cancelling after picking a state keeps the previous filter, so the paid bills stay
            // listed and the popup closes.
            Filtra("Da pagare", "ANNULLA");
            Phone.Settled(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(15));
            Assert.DoesNotContain("popup", Phone.Screen);
            Assert.Equal(pagate, Voci());

            Filtra("tutti");
            VediBollette(tutte);
        }

        [Fact]
        public void DettaglioBolletta()
        {
            // The start time is taken one second early so that a PDF written in the same second as
            // the test began still counts as new.
            var inizio = DateTime.Now.AddSeconds(-1);
            Accedi();
            Phone.Do("tab 2");
            Vedi("FT2026/000311");
            Scegli("FT2026/000311");
            Vedi("210 kWh / 95 Smc");
            var schermo = Phone.Screen;
            // Labels and values render as separate lines, so this block checks both their order
            // and their content.
            Assert.Contains("LUCE E GAS\nBolletta n° 5-2026-000311\n148,37€\nSCADENZA\n28/12/2026\nDA PAGARE", schermo);
            Assert.Contains("INDIRIZZO\nVia Roma 10, 00184 Roma\nDATA DI EMISSIONE\n20/11/2026\nN° CONTRATTO\nCTR-2019-101\n" +
                            "INTESTATO A\nMario Rossi\nCONSUMO\n210 kWh / 95 Smc", schermo);

            Tocca("SCARICA LA BOLLETTA");
            // The two downloads open different documents, each named by a prefix and the bill
            // code.
            PdfAperto("PDF-5-2026-000311", inizio);
            Tocca("SCARICA IL DETTAGLIO");
            PdfAperto("DET-5-2026-000311", inizio);

            Phone.Do("back");
            Vedi("FT2026/000254");
            Scegli("FT2026/000254");
            Vedi("265 Smc");
            schermo = Phone.Screen;
            Assert.Contains("GAS\nBolletta n° 5-2026-000254\n291,36€\nSCADENZA\n05/11/2026\nSCADUTA", schermo);
            Assert.Contains("N° CONTRATTO\nCTR-2021-102", schermo);
            Assert.Contains("SCARICA LA BOLLETTA", schermo);
            // The overdue gas bill offers only the bill PDF: there is no detail download and no
            // pay button.
            Assert.DoesNotContain("SCARICA IL DETTAGLIO", schermo);
            Assert.DoesNotContain("[ PAGA ]", schermo);
        }

        [Fact]
        public void PagaBolletta()
        {
            Accedi();
            Vedi("Bolletta n° FT2026/000311");
            Tocca("Bolletta n° FT2026/000311");
            Vedi("[ PAGA ]");
            Tocca("[ PAGA ]");
            // The SMS goes to the profile's mobile number, shown here without the +39 prefix that
            // the request carries.
            Avviso("Abbiamo inviato un sms al numero 3331234567 con un link con le istruzioni per il pagamento");

            Vedi("Il pagamento è in attesa di conferma");
            Phone.Settled(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(15));
            Assert.DoesNotContain("[ PAGA ]", Phone.Screen);
            lock (Store.Sync)
            {
                var pagamento = Assert.Single(Store.Payments);
                Assert.Equal("148.37", (string)pagamento.Request["amount"]);
                Assert.Contains("FT2026/000311", (string)pagamento.Request["description"]);
                // The prefix +39 was added to the mobile number before sending.
                Assert.Equal("+393331234567", pagamento.SentTo);
                var bolletta = Store.Profiles.Single(p => p.IdUtente == 5).Bollette.Single(b => b.CodiceBolletta == "5-2026-000311");
                Assert.Equal(pagamento.Id, bolletta.IdPagamento);
                Assert.True(bolletta.IsInPagamento);
            }
        }

        [Fact]
        public void Rateizzazione()
        {
            Accedi();
            Phone.Do("tab 2");
            Vedi("FT2026/000254");
            Scegli("FT2026/000254");
            Tocca("RATEIZZA");
            // 291,36 split into three instalments gives 97,12 each, as shown.
            Vedi("Rateizzabile in 3 rate mensili da € 97,12");
            Assert.Contains("BF n.5-2026-000254", Phone.Screen);

            Tocca("CONFERMA");
            Avviso("Richiesta di rateizzazione inviata con successo");
            Vedi("Bollette e pagamenti");
            lock (Store.Sync)
            {
                var pratiche = Store.Profiles.Single(p => p.IdUtente == 5).Pratiche;
                // The profile starts with five requests, so a successful submission makes six, and
                // the new one is last.
                Assert.Equal(6, pratiche.Count);
                var pratica = pratiche.Last();
                Assert.Equal("Rateizzazione", pratica.TipoPratica);
                Assert.Equal("CTR-2021-102", pratica.DescrizioneNumeroContratto);
                Assert.Contains("FT2026/000254 (5-2026-000254)", pratica.CorpoMessaggio);
            }
        }

        /// <summary>Taps the n-th (from 1) target showing the text.</summary>
        void ToccaIl(int n, string testo) =>
            Phone.Do($"tap {Phone.RenderTargets().Targets.Where(t => t.Text.Contains(testo)).ElementAt(n - 1).Number}");

        /// <summary>Opens the filter popup, picks the bill state and answers with the button.</summary>
        void Filtra(string stato, string pulsante = "APPLICA")
        {
            // Opening the popup and then the arrow target makes the state picker appear as the
            // single picker target.
            Tocca("image filtri");
            Tocca("freccia_giu");
            var picker = Phone.RenderTargets().Targets.Single(t => t.Kind == "picker");
            // The picker text lists options as an index, a colon and a label. The regex captures
            // the index whose label starts with the state as a whole word, so a text containing
            // "3: Pagata" sends pick with 3.
            Phone.Do($"pick {picker.Number} {Regex.Match(picker.Text, $@"(\d+): {stato}\b").Groups[1].Value}");
            // Waiting for the chosen label confirms the pick took effect before the button is
            // tapped.
            Vedi(stato);
            Tocca(pulsante);
        }

        /// <summary>The bill numbers the list shows, in order.</summary>
        string[] Voci() => Phone.RenderTargets().Targets.Where(t => t.Kind == "item")
            .Select(t => Regex.Match(t.Text, @"Bolletta n° (\S+)").Groups[1].Value).ToArray();

        /// <summary>
        /// Polls for up to 15 seconds until the list matches exactly, keeping the last list seen
        /// for the failure message.
        /// </summary>
        void VediBollette(params string[] numeri)
        {
            string[] voci = null;
            Assert.True(SpinWait.SpinUntil(() => (voci = Voci()).SequenceEqual(numeri), TimeSpan.FromSeconds(15)),
                $"the list showed {string.Join(", ", voci)}:\n{Phone.Screen}");
        }

        /// <summary>Waits until the app opened the PDF of the id, written since the start, and checks it is a PDF of that document.</summary>
        void PdfAperto(string id, DateTime dopo)
        {
            // Waits up to 15 seconds for any opened item whose file name is the id plus .pdf.
            Assert.True(SpinWait.SpinUntil(() => Phone.OpenedItems.Any(f => Path.GetFileName(f) == id + ".pdf"), TimeSpan.FromSeconds(15)),
                $"{id}.pdf not opened: {string.Join(", ", Phone.OpenedItems)}\n{Phone.Screen}");
            var file = Phone.OpenedItems.Last(f => Path.GetFileName(f) == id + ".pdf");
            // A file whose write time precedes the test start cannot satisfy the check, so a file
            // left from before this test does not count.
            Assert.True(File.GetLastWriteTime(file) >= dopo, $"{file} was not written by this test");
            var testo = Encoding.ASCII.GetString(File.ReadAllBytes(file));
            Assert.StartsWith("%PDF", testo);
            Assert.Contains("Documento " + id, testo);
        }
    }
}
