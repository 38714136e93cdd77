/*
 * A support request whose display properties turn the state id into a traffic-light icon, a color,
 * lookup text and, once closed, an outcome label. StatusText searches
 * DataManager.Lookups.StatoPratica and throws unless exactly one entry matches IdStatoPratica. The
 * class raises no change events, so values are shown as they were set.
 */
using System;
using System.Linq;

namespace LanneRex
{
    public class Pratica
    {
        public int IdPratica { get; set; }
        public int IdTipologiaRichiesta { get; set; }
        public string TipologiaRichiesta { get; set; }
        public string TipoPratica { get; set; }
        public int IdStatoPratica { get; set; }
        public string StatoPratica { get; set; }
        public string Argomento { get; set; }
        public string CodiceTicket { get; set; }
        public string CorpoMessaggio { get; set; }
        public DateTime DataInserimento { get; set; }
        public string DescrizioneNumeroContratto { get; set; }
        public int IdContratto { get; set; }
        public int IdTipoFornitura { get; set; }
        public string Indirizzo { get; set; }
        public string Icon => GetIcon();
        public string Color => GetColor();
        public string StatusIcon => GetStatusIcon();
        public string StatusColor => GetStatusColor();
        public string StatusText => DataManager.Lookups.StatoPratica.Single(x => x.Key == IdStatoPratica).Value.ToUpperInvariant();
        public string StatusEsito
        {
            get
            {
                // Outcome text appears only for state 6 and begins with a space. Positivo defaults
                // to false, so a closed request that was never given an outcome shows NEGATIVO.
                if (IdStatoPratica == 6) //CHIUSA
                {
                    if (Positivo == false)
                        return " NEGATIVO";
                    else
                        return " POSITIVO";
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string StatusEsitoColor
        {
            get
            {
                // The color depends on Positivo alone, not on the state, so a value is returned
                // even for open requests.
                if (Positivo == false)
                    return "#f39c26"; //ARANCIONE (NEGATIVA)
                else
                    return "#82c56c"; //VERDE (POSITIVA)
            }
        }
       
        /// <summary>
        /// Ids of zero or below mean no linked contract; ids of 1 and above count as one.
        /// </summary>
        public bool HasContratto => IdContratto >= 1;
        public bool Positivo { get; set; }
        string GetStatusIcon()
        {
            // Keep these cases matched with GetStatusColor: states 3 and 5 are red, 6 is green,
            // and 4 or any unknown id is orange.
            switch (IdStatoPratica)
            {
                case 3: //CONTATTATO
                case 5: //SOSPESA
                    return "semaforo_rosso"; //Rosso

                case 6: //CHIUSA
                    return "semaforo_verde"; //Verde

                case 4: //DA CONTATTARE
                default:
                    return "semaforo_arancio"; //Arancio
            }
        }
        string GetStatusColor()
        {
           
            
                switch (IdStatoPratica)
                {
                    case 3: //CONTATTATO
                    case 5: //SOSPESA
                        return "#d0021b"; //Rosso

                    case 6: //CHIUSA
                        return "#82c56c"; //Verde

                    case 4: //DA CONTATTARE
                    default:
                        return "#f39c26"; //Arancio
                }
            
        }
        string GetIcon()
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
                    return null;
            }
        }

        string GetColor()
        {
            // Unlike Contratto.GetColor, an id outside 0 to 5 falls back to white here instead of
            // throwing.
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
