/*
 * An offer attached to a contract, with its holder, supply point, validity dates and documents.
 * Contratto reads DataAttivazione and DataScadenza here to decide whether to show them.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using Xamarin.Forms;

namespace LanneRex
{
    public class OffertaContratto
    {
        public int IdOfferta { get; set; }
        public string NomeOfferta { get; set; }
        public string DescrizioneOfferta { get; set; }
        public string ImmagineOfferta { get; set; }
        /// <summary>
        /// A separately settable image source; nothing in this class builds it from
        /// ImmagineOfferta.
        /// </summary>
        public ImageSource ImmagineOffertaSource { get; set;}
        public string Intestatario { get; set; }
        public string CodFisc { get; set; }
        public string Email { get; set; }
        public string IndirizzoFornitura { get; set; }
        public string Pod { get; set; }
        public string MatricolaContatore { get; set; }
        public DateTime? DataAttivazione { get; set; }
        public DateTime? DataScadenza { get; set; }
        public string Titolo { get; set; }
        public string MercatoRiferimento { get; set; }
        /// <summary>
        /// Starts as an empty list, so it can be enumerated without a null check unless someone
        /// sets it to null.
        /// </summary>
        public IList<OffertaDocument> DocumentiOfferta { get; set; } = new List<OffertaDocument>();
    }
}
