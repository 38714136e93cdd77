/*
 * Collects a meter reading, and for industrial contracts also a converter reading, checks that
 * each parses as an integer, and sends them through Services for the current user. The view binds
 * Autolettura and Convertitore as text and fires InviaCommand, whose handler Invia validates the
 * input, holds IsBusy true during the send, then shows an alert and pops the page. When the
 * contract has no CodiceContratto, a code is built from its start year and IdContratto.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;
using System.Threading.Tasks;

namespace LanneRex
{
    public class EseguiAutoletturaViewModel : BaseViewModel
    {
        public ICommand InviaCommand => GetCommand("InviaCommand");

        public Contratto Contratto { get; }

        private string _autolettura;
        public string Autolettura
        {
            get => _autolettura;
            set
            {
                if (string.Equals(_autolettura, value, StringComparison.Ordinal))
                    return;

                _autolettura = value;
                OnPropertyChanged(nameof(Autolettura));
            }
        }

        private string _convertitore;
        public string Convertitore
        {
            get => _convertitore;
            set
            {
                if (string.Equals(_convertitore, value, StringComparison.Ordinal))
                    return;

                _convertitore = value;
                OnPropertyChanged(nameof(Convertitore));
            }
        }

        public EseguiAutoletturaViewModel(Page page, Contratto contratto) : base(page)
        {
            // The lambda runs Invia without anyone awaiting the command, and Invia catches send
            // errors itself.
            AddCommand("InviaCommand", new Command(async () => await Invia()));

            Contratto = contratto;
        }

        private async Task Invia()
        {
            // Stays -1 for non-industrial contracts, and that value is what gets sent as the
            // converter reading when the field is not asked for.
            int convertitore = -1;

            if (string.IsNullOrEmpty(Autolettura))
            {
                await App.DisplayAlert("Compilare il campo del contatore");
                return;
            }

            // int.TryParse rejects decimals and out-of-range numbers, so input such as "12,5" or
            // "3000000000" gets the integer alert.
            if (!int.TryParse(Autolettura, out int autolettura))
            {
                await App.DisplayAlert("Il valore dell'autolettura deve essere un numero intero");
                return;
            }

            if (Contratto.IsIndustriale)
            {
                if (string.IsNullOrEmpty(Convertitore))
                {
                    await App.DisplayAlert("Compilare il campo del convertitore");
                    return;
                }

                if (!int.TryParse(Convertitore, out convertitore))
                {
                    await App.DisplayAlert("Il valore del convertitore deve essere un numero intero");
                    return;
                }
            }

            IsBusy = true;

            try
            {
                // A failing send jumps to the catch, and the finally block clears IsBusy in every
                // case.
                await Services.SendAutoletturaAsync(DataManager.UserProfile.IdUtente, Contratto.CodiceContratto ?? GetCodiceContratto(), autolettura, convertitore);
                // The success alert and the pop come only after a fixed ten-second wait following
                // the send.
                await Task.Delay(10000);
                await App.DisplayAlert("Lettura inviata con successo");
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                IsBusy = false;
            }
        }

        string GetCodiceContratto()
        {
            // Joins the start year and IdContratto with a slash, so IdContratto 57 gives the
            // four-digit year followed by "/57".
            return $"{Contratto.DataInizio.Year}/{Contratto.IdContratto}";
        }
    }
}
