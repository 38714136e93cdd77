/*
 * Shows one notification, marks it as read when the page appears, and lets the user open the bill
 * or contract it refers to. HasLink is set once in the constructor from the notification type, and
 * NomeAzione holds the action button's text. GoToDetail picks the target from IdOperazione: bill
 * notifications load the bill by its code and OCR, offer and reading notifications load the
 * contract by id, and any other operation does nothing. Both loads use the IdUtente of the current
 * DataManager profile.
 */
using System;
using System.Windows.Input;

using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanneRex
{
    public class NotificaDettaglioViewModel : BaseViewModel
    {
        public ICommand GoToDetailCommand => GetCommand("GoToDetailCommand");

        private Notifica _notifica;
        public Notifica Notifica
        {
            get => _notifica;
            set
            {
                if (Equals(_notifica, value))
                    return;

                _notifica = value;
                OnPropertyChanged(nameof(Notifica));
            }
        }

        private string _nomeAzione = "VAI AL DETTAGLIO";
        public string NomeAzione
        {
            get => _nomeAzione;
            set
            {
                if (string.Equals(_nomeAzione, value, StringComparison.Ordinal))
                    return;

                _nomeAzione = value;
                OnPropertyChanged(nameof(NomeAzione));
            }
        }

        private bool _hasLink;
        public bool HasLink
        {
            get => _hasLink;
            set
            {
                if (_hasLink == value)
                    return;

                _hasLink = value;
                OnPropertyChanged(nameof(HasLink));
            }
        }

        public NotificaDettaglioViewModel(NotificaDettaglioPage page, Notifica notifica) : base(page)
        {
            AddCommand("GoToDetailCommand", new Command(async item => await GoToDetail()));

            Notifica = notifica;
            // Only Avviso notifications get HasLink true, and the value is not recomputed if
            // Notifica is replaced later.
            HasLink = Notifica.Tipo == Notifica.TipologiaNotifica.Avviso;
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);

            // Letta is set before the service call, so later appearances skip the call, and the
            // local flag stays true even when SetAlertAsRead throws.
            if (!Notifica.Letta)
            {
                Notifica.Letta = true;

                try
                {
                    await Services.SetAlertAsRead(DataManager.UserProfile.IdUtente, Notifica.Id);
                }
                catch (Exception ex)
                {
                    await App.ReportException(ex, "Si è verificato un errore, controllare la connessione e riprovare", false);
                }
            }
        }

        private async Task GoToDetail()
        {
            // A tap made while a detail is loading is ignored.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                switch (Notifica.IdOperazione)
                {
                    case TipoNotifica.EmissioneBolletta:
                    case TipoNotifica.ScadenzaBolletta:
                        // Returning inside the try still runs the finally block, so IsBusy is
                        // cleared when the bill code or contract id is missing.
                        if (Notifica.CodiceBolletta == null)
                            return;

                        var bolletta = await Services.GetBollettaAsync(DataManager.UserProfile.IdUtente, Notifica.CodiceBolletta, Notifica.OcrBolletta);
                        await Navigation.OpenPageSingleClickAsync(new BollettaDettaglioPage(bolletta), nameof(GoToDetail));
                        break;

                    case TipoNotifica.ScadenzaOfferta:
                    case TipoNotifica.PromemoriaLettura:
                        // IdContratto is nullable, and its Value is read only after this null
                        // check.
                        if (Notifica.IdContratto == null)
                            return;

                        var contratto = await Services.GetContrattoAsync(DataManager.UserProfile.IdUtente, Notifica.IdContratto.Value);
                        await Navigation.OpenPageSingleClickAsync(new ContrattoDettaglioPage(contratto), nameof(GoToDetail));
                        break;
                }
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
    }
}
