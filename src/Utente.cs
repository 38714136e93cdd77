/*
 * User account data, with a customer code derived from IdUtente.
 */
using System;

namespace LanneRex
{
    public class Utente
    {
		public long IdUtente { get; set; }
        public string RagioneSociale { get; set; }
        /// <summary>
        /// Gives the id as plain digits, so 42 becomes "42"; an id of zero or below gives null.
        /// </summary>
        public string CodiceCliente => IdUtente > 0 ? IdUtente.ToString() : null;
        public DateTime DataAttivazione { get; set; }
        public string CodiceFiscale { get; set; }
        public string Telefono { get; set; }
        public string Cellulare { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }

     
    }
}
