/*
 * Checks model properties directly, with no UI commands: supply icons and colours, status lights,
 * offer alarms, the stop-carta texts and when self-reading is available. The constructor swaps in
 * small lookup tables whose values are "tipo"+key and similar, so the description properties can
 * be checked as those values in upper case. Sharing AppCollection.Name keeps xUnit from running
 * this class in parallel with the other tests in that collection, which matters because
 * DataManager.Lookups is static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LanneRex.Tests
{
    /// <summary>
    /// The derived values the lists and details show: supply icon and colour, traffic lights,
    /// alarm and offer dates, the stop-carta text, self-reading availability.
    /// </summary>
    [Collection(AppCollection.Name)]
    public class RegoleTests
    {
        public RegoleTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test. Contract
            // states have only the keys 264, 660 and 911, so any other state is absent from the
            // lookups.
            DataManager.Lookups = new LookupsResponse
            {
                TipoFornitura = Enumerable.Range(0, 6).Select(i => new GenericLookup { Key = i, Value = "tipo" + i }).ToList(),
                StatoContratto = new[] { 264, 660, 911 }.Select(i => new GenericLookup { Key = i, Value = "stato" + i }).ToList(),
                StatoFattura = new[] { 1, 2, 3 }.Select(i => new GenericLookup { Key = i, Value = "fattura" + i }).ToList(),
                StatoPratica = new[] { 3, 4, 5, 6 }.Select(i => new GenericLookup { Key = i, Value = "pratica" + i }).ToList(),
            };
        }

        [Theory]
        [InlineData(0, "luce_gas", "#754b94")]
        [InlineData(5, "luce_gas", "#754b94")]
        [InlineData(1, "rifiuti", "#72be5a")]
        [InlineData(2, "luce", "#e5377d")]
        [InlineData(3, "gas", "#3ba4da")]
        [InlineData(4, "teleriscaldamento", "#f47d0b")]
        public void IconaEColoreDellaFornitura(int idTipoFornitura, string icona, string colore)
        {
            var contratto = new Contratto { IdTipoFornitura = idTipoFornitura };
            var bolletta = new Bolletta { IdTipoFornitura = idTipoFornitura };
            var pratica = new Pratica { IdTipoFornitura = idTipoFornitura };

            // Types 0 and 5 share the combined icon and colour. Contracts, bills and requests all
            // agree on the colour.
            Assert.Equal((icona, colore), (contratto.Icon, contratto.Color));
            Assert.Equal((icona, colore), (bolletta.Icon, bolletta.Color));
            Assert.Equal(colore, pratica.Color);
            // The description is the lookup value in upper case: "tipo3" becomes "TIPO3".
            Assert.Equal("TIPO" + idTipoFornitura, contratto.DescrizioneTipoFornitura);
        }

        [Fact]
        public void FornituraSconosciuta()
        {
            // For an unknown type, Contratto.Icon throws exactly Exception, while the request and
            // bill colours fall back to white.
            Assert.Throws<Exception>(() => new Contratto { IdTipoFornitura = 9 }.Icon);
            Assert.Equal("#ffffff", new Pratica { IdTipoFornitura = 9 }.Color);
            Assert.Equal("#ffffff", new Bolletta { IdTipoFornitura = 9 }.Color);
        }

        [Fact]
        public void SemaforiDiContrattiBolletteEPratiche()
        {
            // 264 gives green and open, 660 gives amber and open, and 911 gives red and closed.
            Assert.Equal(("semaforo_verde", "#82c56c", true), Semaforo(264));
            Assert.Equal(("semaforo_arancio", "#f39c26", true), Semaforo(660));
            Assert.Equal(("semaforo_rosso", "#d0021b", false), Semaforo(911));
            // 912, which is not in the lookups, gets the same red, closed result as 911.
            Assert.Equal(("semaforo_rosso", "#d0021b", false), Semaforo(912));
            Assert.Equal("STATO660", new Contratto { IdStatoContratto = 660 }.StatusText);

            // Payment state 1 is green and not unpaid; states 2 and 3 count as unpaid.
            Assert.Equal(("semaforo_verde", "FATTURA1", false), Fattura(1));
            Assert.Equal(("semaforo_arancio", "FATTURA2", true), Fattura(2));
            Assert.Equal(("semaforo_rosso", "FATTURA3", true), Fattura(3));

            // StatusEsito is empty for states 3 to 5. For state 6 it carries a leading space and
            // follows Positivo: " NEGATIVO" when false, " POSITIVO" when true.
            Assert.Equal(("semaforo_rosso", ""), Pratica(3));
            Assert.Equal(("semaforo_arancio", ""), Pratica(4));
            Assert.Equal(("semaforo_rosso", ""), Pratica(5));
            Assert.Equal(("semaforo_verde", " NEGATIVO"), Pratica(6));
            Assert.Equal(" POSITIVO", new Pratica { IdStatoPratica = 6, Positivo = true }.StatusEsito);
            Assert.Equal("PRATICA5", new Pratica { IdStatoPratica = 5 }.StatusText);

            // These local functions pack each model's properties into a tuple, so one Assert.Equal
            // compares all of them.
            static (string, string, bool) Semaforo(int stato)
            {
                var c = new Contratto { IdStatoContratto = stato };
                return (c.StatusImage, c.StatusColor, c.IsNotClosed);
            }

            static (string, string, bool) Fattura(int stato)
            {
                var b = new Bolletta { IdStatoPagamento = stato };
                return (b.StatusIcon, b.StatusText, b.IsNotPagata);
            }

            static (string, string) Pratica(int stato)
            {
                var p = new Pratica { IdStatoPratica = stato };
                return (p.StatusIcon, p.StatusEsito);
            }
        }

        [Fact]
        public void AllarmeEDateDellOfferta()
        {
            // The offer was activated a year ago and expires far in the future. What drives the
            // alarm is the contract's own DataScadenza.
            var offerta = new Fornitura { Offerta = new OffertaContratto { DataAttivazione = DateTime.Today.AddYears(-1), DataScadenza = new DateTime(3000, 1, 1) } };

            var inScadenza = new Contratto { TipoFornitura = offerta, DataScadenza = DateTime.Now.AddMonths(1) };
            // An expiry one month away raises the alarm. HasOfferta and HasDataScadenzaOfferta are
            // false here, while the activation date still counts.
            Assert.True(inScadenza.ShowAlarm);
            Assert.Equal("OFFERTA IN SCADENZA", inScadenza.AlarmText);
            Assert.False(inScadenza.HasOfferta);
            Assert.True(inScadenza.HasDataAttivazioneOfferta);
            Assert.False(inScadenza.HasDataScadenzaOfferta);

            var scaduta = new Contratto { TipoFornitura = offerta, DataScadenza = DateTime.Now.AddDays(-1) };
            // A past expiry switches the alarm text to the expired wording.
            Assert.Equal("OFFERTA SCADUTA", scaduta.AlarmText);

            var senzaScadenza = new Contratto { TipoFornitura = offerta, DataScadenza = new DateTime(3000, 1, 1) };
            // A far-future expiry shows no alarm, gives an empty text, and makes HasOfferta true.
            Assert.False(senzaScadenza.ShowAlarm);
            Assert.Equal(string.Empty, senzaScadenza.AlarmText);
            Assert.True(senzaScadenza.HasOfferta);

            var senzaOfferta = new Contratto { DataScadenza = DateTime.Now.AddDays(-1) };
            // Without TipoFornitura there is no alarm, even though the expiry has passed.
            Assert.False(senzaOfferta.ShowAlarm);
            Assert.False(senzaOfferta.HasOfferta);
        }

        [Fact]
        public void TestoStopCartaInOrdine()
        {
            var nonPagato = new Contratto { TuttoPagato = false };
            // When not everything is paid, the text explains that stop carta cannot be activated,
            // and the action is disabled.
            Assert.StartsWith("Non è possibile attivare STOP CARTA", nonPagato.DescrizioneStopCartaText);
            Assert.False(nonPagato.CanActivateStopCarta);

            var pagato = new Contratto { TuttoPagato = true, StopCartaAttivabile = true };
            // Paid and activatable, but with no email address: the action is allowed and labelled
            // for activation.
            Assert.StartsWith("Non presente un indirizzo email", pagato.DescrizioneStopCartaText);
            Assert.True(pagato.CanActivateStopCarta);
            Assert.Equal("ATTIVA STOP CARTA", pagato.StopCartaText);

            var attivo = new Contratto { StatoStopCarta = true, TuttoPagato = false, IndirizzoMailStopCarta = "a@b.it" };
            // An active service overrides the unpaid state. The text shows the address, and the
            // action becomes a modification.
            Assert.Equal("Servizio Stop Carta Attivo sull'indirizzo: a@b.it", attivo.DescrizioneStopCartaText);
            Assert.True(attivo.CanActivateStopCarta);
            Assert.Equal("MODIFICA STOP CARTA", attivo.StopCartaText);
        }

        [Fact]
        public void AutoletturaSoloGasNelPeriodo()
        {
            // Self-reading needs supply type 3 and an open reading period; type 5 with the period
            // open is refused.
            Assert.True(new Contratto { IdTipoFornitura = 3, IsPeriodoAutolettura = true }.CanSendAutolettura);
            Assert.False(new Contratto { IdTipoFornitura = 3, IsPeriodoAutolettura = false }.CanSendAutolettura);
            Assert.False(new Contratto { IdTipoFornitura = 5, IsPeriodoAutolettura = true }.CanSendAutolettura);

            var contratto = new Contratto { IdTipoFornitura = 3 };
            var cambiate = new List<string>();
            contratto.PropertyChanged += (s, e) => cambiate.Add(e.PropertyName);
            // Setting the period flag must also raise PropertyChanged for the derived
            // CanSendAutolettura, so anything bound to it is notified.
            contratto.IsPeriodoAutolettura = true;
            Assert.Contains(nameof(Contratto.CanSendAutolettura), cambiate);
        }
    }
}
