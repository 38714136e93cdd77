/*
 * A notification item whose icon name comes from Tipo and whose border color comes from Letta. The
 * class raises no change events, so setting Letta does not refresh a bound BorderColor by itself.
 */
using System;
using Xamarin.Forms;

namespace LanneRex
{
    public class Notifica
    {
        /// <summary>
        /// Kinds of notification, as the Tipo values the server sends.
        /// </summary>
        public static class TipologiaNotifica
        {
            /// <summary>
            /// Reminder, whose detail links to a bill or a contract.
            /// </summary>
            public const int Avviso = 1;
        }

        public int Id { get; set; }
        public int Tipo { get; set; }
        public int? IdOperazione { get; set; }
        public int? IdContratto { get; set; }
        public string CodiceBolletta { get; set; }
        public string OcrBolletta { get; set; }
        public DateTime DataUltimaModifica { get; set; }
        public string Titolo { get; set; }
        public string Content { get; set; }
        public bool Letta { get; set; }
        public string Icon
        {
            get
            {
                // Only Tipo 2 gets its own icon; Avviso and every other or unknown value share the
                // default icon.
                switch (Tipo)
                {
                    //NOTIFICA PUSH
                    case 2:
                        return "comunicazione";
                    //PROMEMORIA
                    default:
                    case TipologiaNotifica.Avviso:
                        return "notifica";
                }
            }
        }
        public bool IsRead => Letta;
        public Color BorderColor
        {
            get 
            {
                // An unread item gets a colored border and a read one a transparent border,
                // decided only by Letta through IsRead.
                if (!IsRead)
                    return Color.FromHex("#31287d");
                else
                    return Color.Transparent;
            }
        }

    }
}
