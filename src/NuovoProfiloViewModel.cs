/*
 * Collects a tax code or VAT number plus a customer code to add a further user profile to the
 * account. The save command checks these fields and asks Services.AddUtenteAsync to add the
 * profile. On success it reloads the user list into DataManager and closes the page.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class NuovoProfiloViewModel : BaseViewModel
    {
        public ICommand SaveCommand => GetCommand("SaveCommand");

        string codiceFiscale;

        public string CodiceFiscale
        {
            get { return codiceFiscale; }
            set
            {
                if (string.Equals(codiceFiscale, value, StringComparison.Ordinal))
                    return;

                codiceFiscale = value;
                OnPropertyChanged(nameof(CodiceFiscale));
            }
        }

        string partitaIva;

        public string PartitaIva
        {
            get { return partitaIva; }
            set
            {
                if (string.Equals(partitaIva, value, StringComparison.Ordinal))
                    return;

                partitaIva = value;
                OnPropertyChanged(nameof(PartitaIva));
            }
        }

        string codiceCliente;

        public string CodiceCliente
        {
            get { return codiceCliente; }
            set
            {
                if (string.Equals(codiceCliente, value, StringComparison.Ordinal))
                    return;

                codiceCliente = value;
                OnPropertyChanged(nameof(CodiceCliente));
            }
        }

        public NuovoProfiloViewModel(Page page)
            : base(page)
        {
            // Registered under the same key that SaveCommand looks up, so the two strings must
            // match.
            AddCommand("SaveCommand", new Command(async () =>
            {
                await Save();
            }));
        }

        async System.Threading.Tasks.Task Save()
        {
            // Ignores a save while one is already running; finally clears IsBusy on every exit
            // from the try.
            if (IsBusy)
                return;

            // Either code is enough; each counts as missing when it is null, empty or only
            // whitespace.
            if (string.IsNullOrWhiteSpace(CodiceFiscale)
                && string.IsNullOrWhiteSpace(PartitaIva))
            {
                await App.DisplayAlert("Specificare il Codice Fiscale o la Partita IVA");
                return;
            }

            if (string.IsNullOrWhiteSpace(CodiceCliente))
            {
                await App.DisplayAlert("Specificare il codice cliente");
                return;
            }

            IsBusy = true;

            try
            {
                var msg = await Services.AddUtenteAsync(CodiceFiscale, PartitaIva, CodiceCliente);

                // A non-empty reply is treated as a refusal and shown as it is; the page stays
                // open and the list is not reloaded.
                if (!string.IsNullOrEmpty(msg))
                {
                    await App.DisplayAlert(msg);
                    return;
                }

                // Replaces the list held in DataManager with a fresh one from the service before
                // the page is popped.
                DataManager.Utenti = await Services.GetUtenzeAsync();

                await App.DisplayAlert("Utente aggiunto");

                await Navigation.PopAsync();
            }
            catch (Exception e)
            {
                // Any exception from the two service calls or from PopAsync lands here and is
                // reported with a hint to check the connection.
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
