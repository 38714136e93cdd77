/*
 * Drives the app through text commands (tab, tap, type, pick, toggle, date, back) to cover the
 * contract list and its filter popup, the contract detail, and each request form started from the
 * detail. The form fields have no placeholder, so Sotto finds a field by the caption line above
 * it, and Compila and ScegliOpzione build their commands from that number. Most tests count the
 * server's requests before acting, then use Skip on that count to assert that exactly one new
 * request was recorded and to check its fields. Every read of Store happens under Store.Sync, and
 * each wait polls for up to 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>
    /// The Contratti tab, its contract detail and the requests started from it (SEPA,
    /// stop carta, self-reading and its history, offers, power change, cancellation, residence).
    /// </summary>
    public class ContrattiTests : AppTest
    {
        /// <summary>Logs in, opens the Contratti tab and the contract whose row shows the text.</summary>
        private void ApriContratto(string riga)
        {
            Accedi();
            Phone.Do("tab 3");
            // The row has to be on screen before it is chosen, and the final caption check
            // confirms that the detail page opened.
            Vedi(riga);
            Scegli(riga);
            Vedi("NUMERO CONTRATTO");
        }

        /// <summary>The number of the first target shown after the caption (the forms' fields have no placeholder).</summary>
        private int Sotto(string didascalia)
        {
            // Splits the screen text into trimmed lines and finds the first line equal to the
            // whole caption. It then takes the first later line that starts with "[" and parses
            // the number between the brackets. For example, the lines "INDIRIZZO" and "[7] entry"
            // give 7.
            var righe = Phone.Screen.Split('\n').Select(r => r.Trim()).ToList();
            int i = righe.IndexOf(didascalia);
            // The caption must match a whole trimmed line, not part of one. If no bracketed line
            // follows it, First throws instead of returning a number.
            Assert.True(i >= 0, $"no caption \"{didascalia}\":\n{Phone.Screen}");
            var riga = righe.Skip(i + 1).First(r => r.StartsWith("["));
            return int.Parse(riga.Substring(1, riga.IndexOf(']') - 1));
        }

        /// <summary>
        /// The tests also pass an empty string, which gives a command ending in a space, to leave a
        /// field empty before they check its validation message.
        /// </summary>
        private void Compila(string didascalia, string testo) => Phone.Do($"type {Sotto(didascalia)} {testo}");

        /// <summary>Opens the picker under the caption and picks the option at the index.</summary>
        private void ScegliOpzione(string didascalia, int indice)
        {
            // Tapping the field opens the picker. The picker is then found as a target of its own,
            // and the index counts from 0, matching the "0: …" entries that the picker text shows.
            Phone.Do($"tap {Sotto(didascalia)}");
            Phone.Do($"pick {Phone.Find("picker")} {indice}");
        }

        /// <summary>Takes the ID photo of the side with the camera stand-in and waits until the send button is back.</summary>
        private void Foto(string lato, string invio)
        {
            // The send button showing again means the photo step has finished and the form is back
            // in front.
            Tocca($"CARICA FOTO ({lato})");
            Vedi(invio);
        }

        /// <summary>Supply and street of each contract the list shows.</summary>
        private string[] Voci() => Phone.RenderTargets().Targets.Where(t => t.Kind == "item")
            .Select(t => System.Text.RegularExpressions.Regex.Match(t.Text, @"\b[A-Z][A-Z ]* · [^,]+").Value).ToArray();

        /// <summary>
        /// Polls the screen until the popup marker is gone. On timeout it fails with the screen
        /// dump, so the message shows what was left open.
        /// </summary>
        private void AttendiChiusuraPopup() =>
            Assert.True(SpinWait.SpinUntil(() => !Phone.Screen.Contains("── popup"), TimeSpan.FromSeconds(15)), $"the popup stayed open:\n{Phone.Screen}");

        /// <summary>
        /// The count must match exactly, so calling this with 2 after 1 waits for the second
        /// document to open.
        /// </summary>
        private void AttendiDocumenti(int quanti) =>
            Assert.True(SpinWait.SpinUntil(() => Phone.OpenedItems.Count == quanti, TimeSpan.FromSeconds(15)), $"{quanti} documents were not opened");

        /// <summary>The requests the server holds for the first customer profile, oldest first.</summary>
        private List<PortalServer.Pratica> Pratiche()
        {
            // The lock keeps the read consistent while the server side may be changing the store.
            // ToList returns a copy, so the caller can enumerate it outside the lock. Single fails
            // unless exactly one profile has that id.
            lock (Store.Sync)
                return Store.Profiles.Single(p => p.IdUtente == 5).Pratiche.ToList();
        }

        [Fact]
        public void Contratti()
        {
            Accedi();
            // Counting before the action lets the assertions below isolate the one request this
            // test adds.
            var prima = Pratiche().Count;
            Phone.Do("tab 3");
            Vedi("Via Tuscolana 200");
            var schermo = Phone.Screen;
            // Each list row reads as supply, address and state joined by " · ".
            Assert.Contains("LUCE E GAS · Via Roma 10, 00184 Roma · ATTIVO", schermo);
            Assert.Contains("GAS · Via Garibaldi 5, 00153 Roma · ATTIVO", schermo);
            Assert.Contains("LUCE · Via Tuscolana 200, 00181 Roma · CESSATO", schermo);
            Assert.Contains("RIFIUTI", schermo);

            Tocca("image filtri");
            Vedi("FORNITURA");
            // Cancelling has to close the popup without filtering.
            Tocca("ANNULLA");
            AttendiChiusuraPopup();

            Tocca("image filtri");
            // Applying with nothing chosen leaves the popup open, as the next assertion checks.
            Tocca("APPLICA");
            Assert.Contains("popup FiltriContrattiPopupPage", Phone.Screen);
            ScegliOpzione("FORNITURA", 2); // Gas
            Tocca("APPLICA");
            AttendiChiusuraPopup();
            // The gas filter leaves only the single gas contract.
            Assert.Equal(new[] { "GAS · Via Garibaldi 5" }, Voci());

            // The addresses of the whole list, each once; Via Roma 10 keeps its two contracts.
            Tocca("image filtri");
            // Tapping the field under the INDIRIZZO caption opens the address picker.
            Phone.Do($"tap {Sotto("INDIRIZZO")}");
            var picker = Phone.RenderTargets().Targets.Single(t => t.Kind == "picker");
            // The regex takes the text after each "N: " up to the first comma. An entry such as
            // "0: Via Roma 10, 00184 Roma" gives "Via Roma 10".
            Assert.Equal(new[] { "Via Roma 10", "Via Garibaldi 5", "Via Tuscolana 200" },
                System.Text.RegularExpressions.Regex.Matches(picker.Text, @"\d+: ([^,]+),").Select(m => m.Groups[1].Value));
            // Index 0 is Via Roma 10, which has two contracts (LUCE E GAS and RIFIUTI), so both
            // remain after applying.
            Phone.Do($"pick {picker.Number} 0");
            Tocca("APPLICA");
            AttendiChiusuraPopup();
            Assert.Equal(new[] { "LUCE E GAS · Via Roma 10", "RIFIUTI · Via Roma 10" }, Voci());

            // The combined contract's detail shows both a light section and a gas section, each
            // with its own codes.
            Scegli("LUCE E GAS");
            Vedi("NUMERO CONTRATTO");
            schermo = Phone.Screen;
            foreach (var testo in new[] { "Il pagamento automatico con SEPA risulta attivo", "MODIFICA SEPA", "ATTIVA STOP CARTA",
                "Luce", "201", "Luce Fissa 24", "POD", "IT001E12345678", "E-884521", "POTENZA IMPEGNATA", "3kW",
                "RINNOVA OFFERTA", "VARIA POTENZA", "DISDICI CONTRATTO", "CAMBIA RESIDENZA",
                "Gas", "202", "PDR", "00881234567890", "G-552310", "ULTIMA LETTURA", "1840", "VISUALIZZA AUTOLETTURE", "ATTIVA OFFERTA" })
                Assert.Contains(testo, schermo);
            // The self-reading action is not offered on this contract, even though it has a gas
            // part.
            Assert.DoesNotContain("ESEGUI AUTOLETTURA", schermo);

            Tocca("RICHIEDI DETTAGLIO BOLLETTA");
            Avviso("Richiesta inviata con successo");
            // Assert.Single also fails if the button recorded more than one request.
            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Dettaglio bolletta", richiesta.TipoPratica);
            // The request is tied to this contract's id (101), not to its displayed contract code.
            Assert.Equal(101, richiesta.IdContratto);

            Phone.Do("back");
            Vedi("Via Tuscolana 200");
            // Going back returns to the list page itself, not to a popup or another tab.
            Assert.IsType<ContrattiPage>(Phone.VisiblePage);
        }

        [Fact]
        public void AttivazioneSepa()
        {
            ApriContratto("Via Garibaldi 5");
            var prima = Pratiche().Count;
            Tocca("ATTIVA SEPA");
            Vedi("Attivazione SEPA");
            // With the IBAN empty, the IBAN check is the one reached.
            Compila("IBAN", "");
            // Both consent switches are found by the start of their labels and turned on.
            Phone.Do($"toggle {Phone.Find("IL SOTTOSCRITTO AUTORIZZA")}");
            Phone.Do($"toggle {Phone.Find("Consento l")}");
            Tocca("INVIA RICHIESTA");
            Avviso("Specificare l'IBAN");

            Compila("IBAN", "IT02L1234512345123456789012");
            // The bank field is emptied so that the bank check is reached once the IBAN passes.
            Compila("ISTITUTO DI CREDITO", "");
            Tocca("INVIA RICHIESTA");
            Avviso("Specificare l'Istituto di credito");

            Compila("ISTITUTO DI CREDITO", "Banca Nuova");
            Tocca("INVIA RICHIESTA");
            Avviso("Richiesta inviata con successo");
            Vedi("NUMERO CONTRATTO");
            // A successful send returns to the contract detail, not to the list.
            Assert.IsType<ContrattoDettaglioPage>(Phone.VisiblePage);

            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Attivazione SEPA", richiesta.TipologiaRichiesta);
            Assert.Equal("SEPA", richiesta.TipoPratica);
            // The request stores the contract's displayed code, "2021/203", for the Via Garibaldi
            // contract.
            Assert.Equal("2021/203", richiesta.DescrizioneNumeroContratto);
            // The message body joins the IBAN, the account holder, the bank and the tax code in
            // that order.
            Assert.Contains("IBAN IT02L1234512345123456789012, intestatario Mario Rossi, banca Banca Nuova, CF/P.IVA RSSMRA80A01H501U", richiesta.CorpoMessaggio);
        }

        [Fact]
        public void StopCarta()
        {
            ApriContratto("Via Garibaldi 5");
            var prima = Pratiche().Count;
            Tocca("MODIFICA STOP CARTA");
            Vedi("Modifica indirizzo Stop carta");
            Compila("EMAIL", "bollette@example.com");
            // The confirmation differs by one letter from the email, so the mismatch message is
            // expected.
            Compila("CONFERMA EMAIL", "bolette@example.com");
            Tocca("INVIA RICHIESTA");
            Avviso("Confermare l'indirizzo email");

            Compila("CONFERMA EMAIL", "bollette@example.com");
            Tocca("INVIA RICHIESTA");
            Avviso("Richiesta inviata con successo");
            Vedi("NUMERO CONTRATTO");
            Assert.IsType<ContrattoDettaglioPage>(Phone.VisiblePage);

            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Modifica indirizzo Stop carta", richiesta.TipologiaRichiesta);
            Assert.Equal("Stop carta", richiesta.TipoPratica);
            Assert.Contains("intestatario Mario Rossi, invio bollette all'indirizzo email bollette@example.com", richiesta.CorpoMessaggio);
        }

        [Fact]
        public void Autolettura()
        {
            // The industrial gas contract (meter and converter) is on the second customer profile.
            Accedi();
            // Switching customer profile goes through the profile name and the CAMBIA CLIENTE
            // action.
            Tocca("Mario Rossi");
            Tocca("CAMBIA CLIENTE");
            Scegli("Rossi Costruzioni");
            Vedi("Ultima bolletta");
            Phone.Do("tab 3");
            Vedi("Via dell'Industria 42");
            // On this profile's list, the only row starting "GAS" is the industrial contract.
            Scegli("GAS");
            Vedi("ESEGUI AUTOLETTURA");
            Tocca("ESEGUI AUTOLETTURA");
            Vedi("AUTOLETTURA CONVERTITORE");

            // A comma decimal is rejected for the meter value.
            Scrivi("cifre prima della virgola", "45300,5");
            Tocca("INVIA");
            Avviso("Il valore dell'autolettura deve essere un numero intero");
            Scrivi("cifre prima della virgola", "45300");
            // A dot decimal is rejected for the converter value as well.
            Scrivi("valore del convertitore", "44100.7");
            Tocca("INVIA");
            Avviso("Il valore del convertitore deve essere un numero intero");

            Scrivi("valore del convertitore", "44100");
            Tocca("INVIA");
            Avviso("Lettura inviata con successo");
            Vedi("NUMERO CONTRATTO");
            // The detail shows the new reading once the page comes back.
            Vedi("45300");

            lock (Store.Sync)
            {
                // The second profile has id 6, and the new reading is the last one in its list.
                var lettura = Store.Profiles.Single(p => p.IdUtente == 6).Autoletture.Last();
                Assert.Equal("2020/211", lettura.CodiceContratto);
                Assert.Equal(45300, lettura.ValoreContatore);
                Assert.Equal(44100, lettura.ValoreConvertitore);
            }
        }

        [Fact]
        public void StoricoAutoletture()
        {
            ApriContratto("Via Garibaldi 5");
            Tocca("VISUALIZZA AUTOLETTURE");
            Vedi("VALORE CONTATORE");
            var schermo = Phone.Screen;
            // The history lists each reading with its meter value and a validation state.
            foreach (var testo in new[] { "30/06/2026", "2310", "31/03/2026", "2105", "31/12/2025", "1890", "Validata" })
                Assert.Contains(testo, schermo);
            // 1840 is the latest reading shown on the combined contract's detail, and it must not
            // appear in this contract's history.
            Assert.DoesNotContain("1840", schermo);
        }

        [Fact]
        public void Offerte()
        {
            ApriContratto("Via Garibaldi 5");
            var prima = Pratiche().Count;
            Tocca("RINNOVA OFFERTA");
            // Both renewal offers for the gas contract are listed.
            Vedi("Gas Flex");
            Assert.Contains("Gas Sicuro", Phone.Screen);

            Scegli("Gas Flex");
            Vedi("Prezzo indicizzato PSV");
            Tocca("Condizioni tecnico-economiche");
            // Each document link opens one file, so the count grows by one per tap.
            AttendiDocumenti(1);
            Tocca("Condizioni generali di fornitura");
            AttendiDocumenti(2);
            // The opened files are read as ASCII. A PDF header and a title naming the offer are
            // enough to tell the two documents apart.
            var documenti = Phone.OpenedItems.Select(f => Encoding.ASCII.GetString(File.ReadAllBytes(f))).ToList();
            Assert.All(documenti, d => Assert.StartsWith("%PDF", d));
            Assert.Contains("Condizioni tecnico-economiche - Gas Flex", documenti[0]);
            Assert.Contains("Condizioni generali di fornitura - Gas Flex", documenti[1]);

            // Option 1 in the ownership picker is "Locatario", which the body then reports.
            ScegliOpzione("TIPOLOGIA TITOLARITÀ", 1);
            Vedi("Locatario");
            Foto("FRONTE", "CONFERMA ADESIONE");
            Tocca("CONFERMA ADESIONE");
            // A front photo alone is rejected; both sides are required.
            Avviso("Allegare il proprio documento d'identità fronte/retro");

            Foto("RETRO", "CONFERMA ADESIONE");
            Tocca("CONFERMA ADESIONE");
            Avviso("Offerta attivata con successo");
            // Activating an offer returns to the contract list.
            Vedi("Via Tuscolana 200");

            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Adesione offerta", richiesta.TipoPratica);
            // The body names the offer with its id, the contract code, the ownership type and both
            // photo sides.
            Assert.Equal("Adesione all'offerta Gas Flex (id 3002) per il contratto 2021/203, titolarità: Locatario. " +
                         "Documento d'identità: fronte allegato, retro allegato.", richiesta.CorpoMessaggio);
        }

        [Fact]
        public void VariazionePotenza()
        {
            ApriContratto("LUCE E GAS");
            var prima = Pratiche().Count;
            Tocca("VARIA POTENZA");
            Vedi("POTENZA RICHIESTA (KW)");
            Tocca("RICHIEDI VARIAZIONE");
            // Sending with no power value gives the required-field message.
            Avviso("Specificare la potenza richiesta");

            // The power is typed with a comma decimal.
            Compila("POTENZA RICHIESTA (KW)", "4,5");
            // Option 1 in the phase picker is the three-phase choice ("trifase") that the body
            // reports.
            ScegliOpzione("NUMERO DI FASI", 1);
            Phone.Do($"toggle {Phone.Find("switch")}");
            Foto("FRONTE", "RICHIEDI VARIAZIONE");
            Foto("RETRO", "RICHIEDI VARIAZIONE");
            Tocca("RICHIEDI VARIAZIONE");
            Avviso("Richiesta di variazione potenza inviata con successo");
            Vedi("Via Tuscolana 200");

            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Variazione di potenza", richiesta.TipoPratica);
            // The regex accepts either "4,5" or "4.5", so the test passes whichever decimal
            // separator the body uses. The contact details in the body come from the profile, not
            // from this form.
            Assert.Matches(@"^Variazione di potenza del contratto 2019/201: da 3 kW a 4[,.]5 kW, fase trifase\. " +
                           @"Contatti: telefono 0612345678, cellulare 3331234567, email mario\.rossi@example\.com; fasce orarie di contatto: 8-12\. " +
                           @"Documento d'identità: fronte allegato, retro allegato\.$", richiesta.CorpoMessaggio);
        }

        [Fact]
        public void DisdettaContratto()
        {
            ApriContratto("LUCE E GAS");
            var prima = Pratiche().Count;
            Tocca("DISDICI CONTRATTO");
            Vedi("RECAPITO ULTIMA BOLLETTA");
            // The cancellation date is 30 days ahead. It is entered in yyyy-MM-dd form and appears
            // in dd/MM/yyyy form in the body.
            var data = DateTime.Today.AddDays(30);
            Phone.Do($"date {Phone.Find("date")} {data:yyyy-MM-dd}");
            Compila("NOMINATIVO", "Mario Rossi");
            Compila("INDIRIZZO", "Via Po");
            Compila("CIVICO", "3");
            Compila("LOCALITÀ", "Prati");
            Compila("COMUNE", "Roma");
            Compila("CELLULARE", "3339876543");
            Phone.Do($"toggle {Phone.Find("switch")}");
            Foto("FRONTE", "CONFERMA DISDETTA");
            Foto("RETRO", "CONFERMA DISDETTA");
            Tocca("CONFERMA DISDETTA");
            // Every field except the CAP is filled, so the CAP check is the one that fails.
            Avviso("Specificare il CAP");

            Compila("CAP", "00198");
            Tocca("CONFERMA DISDETTA");
            Avviso("Disdetta inviata con successo");
            Vedi("Via Tuscolana 200");

            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Disdetta", richiesta.TipoPratica);
            // The closing-bill address is built as name, street with number, CAP, locality, and
            // the town in brackets.
            Assert.StartsWith($"Disdetta del contratto 2019/201 dal {data:dd/MM/yyyy}. Recapito per la fattura di chiusura: Mario Rossi, Via Po 3, 00198 Prati (Roma).", richiesta.CorpoMessaggio);
            Assert.Contains("cellulare 3339876543", richiesta.CorpoMessaggio);
        }

        [Fact]
        public void CambioResidenza()
        {
            ApriContratto("LUCE E GAS");
            var prima = Pratiche().Count;
            Tocca("CAMBIA RESIDENZA");
            Vedi("DATI NUOVA RESIDENZA");
            Compila("NEL COMUNE DI", "Roma");
            Compila("INDIRIZZO", "Via Po");
            Compila("CIVICO", "3");
            Compila("TELEFONO", "0611111111");
            Compila("CELLULARE", "3339876543");
            Phone.Do($"toggle {Phone.Find("switch")}");
            // The residence form shares its send-button label with the power-change form.
            Foto("FRONTE", "RICHIEDI VARIAZIONE");
            Foto("RETRO", "RICHIEDI VARIAZIONE");
            Tocca("RICHIEDI VARIAZIONE");
            Avviso("Richiesta di modifica residenza inviata con successo");
            Vedi("Via Tuscolana 200");

            var richiesta = Assert.Single(Pratiche().Skip(prima));
            Assert.Equal("Dichiarazione di residenza", richiesta.TipoPratica);
            // The body starts with the contract code and the new street, number and town.
            Assert.StartsWith("Dichiarazione di residenza per il contratto 2019/201: Via Po 3, Roma", richiesta.CorpoMessaggio);
            Assert.Contains("telefono 0611111111, cellulare 3339876543", richiesta.CorpoMessaggio);
        }
    }
}
