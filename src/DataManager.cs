using System.Collections.Generic;

namespace LanneRex
{
    /// <summary>
    /// Data loaded at login and shared by the pages: the customer profiles of the account, the
    /// lookups, the selected profile and the account itself.
    /// </summary>
    public static class DataManager
    {
        public static IList<Utente> Utenti { get; set; }
        public static LookupsResponse Lookups { get; set; }
        public static Utente UserProfile { get; set; }
        public static Utente Account { get; set; }
    }
}
