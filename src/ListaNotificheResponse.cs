/*
 * Wraps a list of notifications that starts empty rather than null.
 */
using System.Collections.Generic;

namespace LanneRex
{
    public class ListaNotificheResponse
    {
        public IList<Notifica> ListaNotifiche { get; set; } = new List<Notifica>();
    }
}
