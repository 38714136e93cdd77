/*
 * Holds one bill as it arrives and derives its display values: the rounded total, whether a due
 * date applies, and the supply type and status text looked up in DataManager.Lookups. Icon, colour
 * and status traffic light are picked by plain comparisons on the supply and payment state ids.
 * The lookup-based properties need DataManager.Lookups to be loaded before they are read.
 */
using System;
using System.Linq;

namespace LanneRex
{
    /// <summary>
    /// Bill. Icon and colour are derived from the supply id, the status from the payment state id
    /// (the StatoFattura lookup keys).
    /// </summary>
    public class Bolletta
    {
        /// <summary>
        /// Payment state of a paid bill; every other state is still to be paid.
        /// </summary>
        public const int StatoPagata = 1;
        /// <summary>
        /// Only this state, besides StatoPagata, gets its own icon and colour; any other state
        /// falls to the orange case.
        /// </summary>
        public const int StatoScaduta = 3;

        public string CodiceBolletta { get; set; }
        public string NumeroFattura { get; set; }
        public string Ocr { get; set; }
        public int IdTipoFornitura { get; set; }
        public double TotaleDaPagare { get; set; }
        public DateTime DataEmissione { get; set; }
        public DateTime? DataScadenza { get; set; }
        public int IdStatoPagamento { get; set; }
        public bool IsPagabile { get; set; }
        public bool IsInPagamento { get; set; }
        public bool Rateizzabile { get; set; }
        public string DescrizioneRateizzazione { get; set; }
        public string Indirizzo { get; set; }
        public string NumeroContratto { get; set; }
        public string Intestatario { get; set; }
        public string Quantita { get; set; }
        public bool PdfDisponibile { get; set; }
        public string IdBollettaPdf { get; set; }
        public bool IsDetailAvailable { get; set; }
        public string IdDettaglioBollettaPdf { get; set; }

        /// <summary>
        /// Rounds to two decimals for display, so 12.3456 becomes 12.35; TotaleDaPagare itself is
        /// left unrounded.
        /// </summary>
        public double TotaleDaPagareNormalizzato => Math.Round(TotaleDaPagare, 2);
        /// <summary>
        /// A due date in year 3000 or later counts as no due date at all, the same as a null one.
        /// </summary>
        public bool HasScadenza => DataScadenza.HasValue && DataScadenza.Value.Year < 3000;
        public bool IsNotPagata => IdStatoPagamento != StatoPagata;
        /// <summary>
        /// An id missing from the lookup gives null rather than throwing, because of FirstOrDefault
        /// and the ?. before ToUpperInvariant.
        /// </summary>
        public string TipoFornitura => DataManager.Lookups.TipoFornitura.FirstOrDefault(x => x.Key == IdTipoFornitura)?.Value.ToUpperInvariant();
        /// <summary>
        /// Single throws when the state id is missing from StatoFattura or appears there more than
        /// once.
        /// </summary>
        public string StatusText => DataManager.Lookups.StatoFattura.Single(x => x.Key == IdStatoPagamento).Value.ToUpperInvariant();
        public string StatusIcon => IdStatoPagamento == StatoPagata ? "semaforo_verde" : IdStatoPagamento == StatoScaduta ? "semaforo_rosso" : "semaforo_arancio";
        public string StatusColor => IdStatoPagamento == StatoPagata ? "#82c56c" : IdStatoPagamento == StatoScaduta ? "#d0021b" : "#f39c26";
        public string Icon => GetIcon();
        public string Color => GetColor();

        /// <summary>
        /// Cases 0 and 5 share the combined icon; any id outside 0 to 5 gives null.
        /// </summary>
        string GetIcon()
        {
            switch (IdTipoFornitura)
            {
                case 0:
                case 5:
                    return "luce_gas";
                case 1:
                    return "rifiuti";
                case 2:
                    return "luce";
                case 3:
                    return "gas";
                case 4:
                    return "teleriscaldamento";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Follows the same id cases as GetIcon, but an unknown id gives white instead of null.
        /// </summary>
        string GetColor()
        {
            switch (IdTipoFornitura)
            {
                case 0:
                case 5:
                    return "#754b94";
                case 1:
                    return "#72be5a";
                case 2:
                    return "#e5377d";
                case 3:
                    return "#3ba4da";
                case 4:
                    return "#f47d0b";
                default:
                    return "#ffffff";
            }
        }
    }
}
