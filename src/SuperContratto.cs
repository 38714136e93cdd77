using System;
using System.Collections.Generic;

namespace LanneRex
{
    /// <summary>
    /// Contract as the lists and the detail return it: the contract itself and one detail per
    /// supply (two for combined electricity and gas).
    /// </summary>
    public class SuperContratto : Contratto
    {
        public IList<Contratto> ListaDettaglioContratto { get; set; } = new List<Contratto>();
    }

    /// <summary>
    /// Supply of a contract: its type as text and the offer it runs on, if any.
    /// </summary>
    public class Fornitura
    {
        public string TipoFornitura { get; set; }
        public OffertaContratto Offerta { get; set; }
    }

    /// <summary>
    /// One gas self-reading of a contract's history.
    /// </summary>
    public class Autolettura
    {
        public DateTime Data { get; set; }
        public int ValoreContatore { get; set; }
        public string Validazione { get; set; }
    }
}
