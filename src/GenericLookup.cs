/*
 * Key and text pair matched by Key in lookup tables; the request-type variant carries a nested
 * list.
 */
using System.Collections.Generic;

namespace LanneRex
{
    public class GenericLookup
    {
        public int Key { get; set; }
        public string Value { get; set; }
    }

    public class TipologiaRichiestaLookup : GenericLookup
    {
        public IList<GenericLookup> TipoPratica { get; set; } = new List<GenericLookup>();
    }
}
