/*
 * Backs a request form that works in one of five modes chosen by TipoPratica: a generic request,
 * or activating or changing either SEPA direct debit or STOP CARTA. The constructor stores the
 * mode and the optional contract and registers three send commands. Init then fills the title and
 * the picker lists, and prefills the holder, tax code, bank and email fields from the contract,
 * the user profile and the account held by DataManager. Each send command checks the fields its
 * mode needs, shows an alert for the first one missing, and otherwise calls
 * Services.SendReclamoInfoAsync, closing through OnClose on success. IsBusy blocks a second send
 * while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class NuovaPraticaViewModel :BaseViewModel
    {
        /// <summary>
        /// Fixed at construction; it decides the title, which lookup fills Tipologie, how
        /// Intestatario and Email are prefilled and which disclaimer text is shown.
        /// </summary>
        private readonly TipoPratica _tipoPratica;
        /// <summary>
        /// May be null, which is the constructor's default; reads go through ?. and leave the
        /// fields null, except NomeAzienda, which reads the contract directly and so needs one.
        /// </summary>
        private readonly Contratto _contratto;
        /// <summary>
        /// The three command properties look up the Command instances the constructor registers
        /// under the same string keys, so the keys here and in the constructor must match.
        /// </summary>
        public ICommand InviaRichiestaCommand => GetCommand("InviaRichiestaCommand");
        public ICommand InviaRichiestaSepaCommand => GetCommand("InviaRichiestaSepaCommand");
        public ICommand InviaRichiestaStopCartaCommand => GetCommand("InviaRichiestaStopCartaCommand");
        string title;

        /// <summary>
        /// Like the other string properties, the setter compares ordinally and raises
        /// PropertyChanged only when the text actually changes.
        /// </summary>
        public string Titolo
        {
            get { return title; }
            set
            {
                if (string.Equals(title, value, StringComparison.Ordinal))
                    return;

                title = value;
                OnPropertyChanged(nameof(Titolo));
            }
        }

        string subtitle;

        public string Sottotitolo
        {
            get { return subtitle; }
            set
            {
                if (string.Equals(subtitle, value, StringComparison.Ordinal))
                    return;

                subtitle = value;
                OnPropertyChanged(nameof(Sottotitolo));
            }
        }

        /// <summary>
        /// Picker items for the request category, filled once by LoadTipologie from the lookup that
        /// matches the mode.
        /// </summary>
        public ObservableRangeCollection<GenericPickerObject> Tipologie { get; } = new ObservableRangeCollection<GenericPickerObject>();

        GenericPickerObject selectedTipologia;

        public GenericPickerObject SelectedTipologia
        {
            get => selectedTipologia;
            set
            {
                if (Equals(selectedTipologia, value))
                    return;

                selectedTipologia = value;
                OnPropertyChanged(nameof(SelectedTipologia));
            }
        }

        /// <summary>
        /// Second-level picker, used only in generic mode; LoadTipoPratiche refills it from the
        /// entry of the selected category.
        /// </summary>
        public ObservableRangeCollection<GenericPickerObject> TipiPratiche { get; } = new ObservableRangeCollection<GenericPickerObject>();

        GenericPickerObject selectedTipoPratica;

        public GenericPickerObject SelectedTipoPratica
        {
            get => selectedTipoPratica;
            set
            {
                if (Equals(selectedTipoPratica, value))
                    return;

                selectedTipoPratica = value;
                OnPropertyChanged(nameof(SelectedTipoPratica));
            }
        }

        string message;

        public string Messaggio
        {
            get { return message; }
            set
            {
                if (string.Equals(message, value, StringComparison.Ordinal))
                    return;

                message = value;
                OnPropertyChanged(nameof(Messaggio));
            }
        }

        bool okDisclaimer;

        public bool OkDisclaimer
        {
            get => okDisclaimer;
            set
            {
                if (okDisclaimer == value)
                    return;

                okDisclaimer = value;
                OnPropertyChanged(nameof(OkDisclaimer));
            }
        }

        bool okDisclaimer2;

        public bool OkDisclaimer2
        {
            get => okDisclaimer2;
            set
            {
                if (okDisclaimer2 == value)
                    return;

                okDisclaimer2 = value;
                OnPropertyChanged(nameof(OkDisclaimer2));
            }
        }

        /// <summary>
        /// Picks the authorization text. AttivaSepa gets the one for setting up continuous debits,
        /// and every other mode gets the one for changing or cancelling the mandate; both start
        /// with NomeAzienda.
        /// </summary>
        public string Disclaimer2Text
        {
            get
            {
                if (_tipoPratica != TipoPratica.AttivaSepa)
                    return $"IL SOTTOSCRITTO AUTORIZZA {NomeAzienda}" + " A MODIFICARE / DISATTIVARE L'ADDEBITO CONTINUATIVO (MANDATO SEPA) SUL CONTO CORRENTE SOPRA INDICATO, IMPEGNANDOSI A PAGARE ENTRO LE SCADENZE PREVISTE, CON UNA DELLE MODALITÀ ALTERNATIVE";

                return $"IL SOTTOSCRITTO AUTORIZZA {NomeAzienda}" + " A DISPORRE SUL CONTO CORRENTE SOPRA INDICATO ADDEBITI IN VIA CONTINUATIVA";
            }
        }

        string iban;

        public string Iban
        {
            get { return iban; }
            set
            {
                if (string.Equals(iban, value, StringComparison.Ordinal))
                    return;

                iban = value;
                OnPropertyChanged(nameof(Iban));
            }
        }

        string istitutoDiCredito;

        public string IstitutoDiCredito
        {
            get { return istitutoDiCredito; }
            set
            {
                if (string.Equals(istitutoDiCredito, value, StringComparison.Ordinal))
                    return;

                istitutoDiCredito = value;
                OnPropertyChanged(nameof(IstitutoDiCredito));
            }
        }

        string intestatario;

        public string Intestatario
        {
            get { return intestatario; }
            set
            {
                if (string.Equals(intestatario, value, StringComparison.Ordinal))
                    return;

                intestatario = value;
                OnPropertyChanged(nameof(Intestatario));
            }
        }

        string cfpiva;

        public string Cfpiva
        {
            get { return cfpiva; }
            set
            {
                if (string.Equals(cfpiva, value, StringComparison.Ordinal))
                    return;

                cfpiva = value;
                OnPropertyChanged(nameof(Cfpiva));
            }
        }

        string email;

        public string Email
        {
            get { return email; }
            set
            {
                if (string.Equals(email, value, StringComparison.Ordinal))
                    return;

                email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        string emailConferma;

        public string ConfermaEmail
        {
            get { return emailConferma; }
            set
            {
                if (string.Equals(emailConferma, value, StringComparison.Ordinal))
                    return;

                emailConferma = value;
                OnPropertyChanged(nameof(ConfermaEmail));
            }
        }

        /// <summary>
        /// Supply type 1 maps to the local-entity name and any other value to the supplier name.
        /// </summary>
        public string NomeAzienda
        {
            get
            {
                return _contratto.IdTipoFornitura == 1 ? "L'ENTE LOCALE ESEMPIO" : "FORNITORE ESEMPIO S.R.L.";
            }
        }

        /// <summary>
        /// tipoPratica defaults to Generico and contratto to null, so a construction with only the
        /// page gives a generic request not tied to a contract.
        /// </summary>
        public NuovaPraticaViewModel(Page page, TipoPratica tipoPratica = TipoPratica.Generico, Contratto contratto = null)
            : base(page)
        {
            _contratto = contratto;
            _tipoPratica = tipoPratica;

            // The command parameter item is ignored; each command only awaits its send method.
            AddCommand("InviaRichiestaCommand", new Command(async (item) =>
            {
                await InviaRichiesta();
            }));

            AddCommand("InviaRichiestaSepaCommand", new Command(async (item) =>
            {
                await InviaRichiestaSepa();
            }));

            AddCommand("InviaRichiestaStopCartaCommand", new Command(async (item) =>
            {
                await InviaRichiestaStopCarta();
            }));

            // Init runs last because the loaders read _tipoPratica and _contratto, which are
            // assigned above.
            Init();
        }

        private void Init()
        {
            // LoadTipologie must run before LoadTipoPratiche, because LoadTipoPratiche looks up
            // the category held in SelectedTipologia.
            LoadTitolo();
            LoadTipologie();
            LoadTipoPratiche();

            // STOP CARTA modes prefill the holder with the profile's company name; other modes
            // take the contract's account holder, or null when there is no contract.
            Intestatario = (_tipoPratica == TipoPratica.AttivaStopCarta || _tipoPratica == TipoPratica.ModificaStopCarta)
                ? DataManager.UserProfile.RagioneSociale
                : _contratto?.IntestatarioCC;

            Cfpiva = _contratto?.CodiceFiscaleSoggetto;
            Iban = _contratto?.Iban;
            IstitutoDiCredito = _contratto?.Banca;

            // STOP CARTA modes prefer the contract's STOP CARTA address and fall back to the
            // account email when that address is null or there is no contract; other modes always
            // start from the account email.
            Email = _tipoPratica == TipoPratica.ModificaStopCarta || _tipoPratica == TipoPratica.AttivaStopCarta
                ? (_contratto?.IndirizzoMailStopCarta ?? DataManager.Account.Email)
                : DataManager.Account.Email;
        }

        private void LoadTitolo()
        {
            // Generico falls to default and leaves Titolo null.
            switch (_tipoPratica)
            {
                case TipoPratica.AttivaSepa:
                    Titolo = "Attiva SEPA";
                    break;
                case TipoPratica.ModificaSepa:
                    Titolo = "Modifica SEPA";
                    break;
                case TipoPratica.AttivaStopCarta:
                    Titolo = "Attiva STOP CARTA";
                    break;
                case TipoPratica.ModificaStopCarta:
                    Titolo = "Modifica STOP CARTA";
                    break;
                default:
                    return;
            }
        }

        private void LoadTipologie()
        {
            // Each mode maps one lookup's key/value pairs to picker items, with the integer key
            // turned into Code text; for example, a pair with key 4 gives Code "4" and the pair's
            // value as Description.
            switch (_tipoPratica)
            {
                case TipoPratica.Generico:
                    Tipologie.AddRange(
                        DataManager.Lookups.TipologiaRichiesta.Select(x => new GenericPickerObject
                        {
                            Code = x.Key.ToString(),
                            Description = x.Value
                        })
                    );
                    break;
                case TipoPratica.AttivaSepa:
                    Tipologie.AddRange(
                        DataManager.Lookups.AttivaSepa.Select(x => new GenericPickerObject
                        {
                            Code = x.Key.ToString(),
                            Description = x.Value
                        })
                    );
                    break;
                case TipoPratica.ModificaSepa:
                    Tipologie.AddRange(
                        DataManager.Lookups.OtherSepa.Select(x => new GenericPickerObject
                        {
                            Code = x.Key.ToString(),
                            Description = x.Value
                        })
                    );
                    break;
                case TipoPratica.AttivaStopCarta:
                    Tipologie.AddRange(
                        DataManager.Lookups.StopCarta.Select(x => new GenericPickerObject
                        {
                            Code = x.Key.ToString(),
                            Description = x.Value
                        })
                    );
                    break;
                case TipoPratica.ModificaStopCarta:
                    Tipologie.AddRange(
                        DataManager.Lookups.OtherStopCarta.Select(x => new GenericPickerObject
                        {
                            Code = x.Key.ToString(),
                            Description = x.Value
                        })
                    );
                    break;
            }

            // Preselects the first category. First throws if the chosen lookup is empty, and it
            // also throws here for a mode outside the five cases, since nothing was added.
            SelectedTipologia = Tipologie.First();
        }


        public void LoadTipoPratiche()
        {
            // Only generic mode has a second picker; other modes leave TipiPratiche empty and send
            // -1 in its place.
            if (_tipoPratica != TipoPratica.Generico)
                return;

            // Cleared before the list is replaced, so a choice from the old list does not stay
            // selected.
            SelectedTipoPratica = null;

            // Parses the selected category's Code back into the lookup key and takes that entry's
            // TipoPratica pairs; with Code "4" it finds the entry with key 4. Single throws if no
            // entry or more than one entry matches.
            TipiPratiche.ReplaceRange(
                DataManager.Lookups.TipologiaRichiesta.Single(x => x.Key == int.Parse(SelectedTipologia.Code)).TipoPratica.Select(x => new GenericPickerObject
                {
                    Code = x.Key.ToString(),
                    Description = x.Value
                })
            );
        }

        /// <summary>
        /// Generic send: needs category, type, email, message and the first disclaimer, checked in
        /// that order, with one alert for the first gap.
        /// </summary>
        async Task InviaRichiesta()
        {
            // IsBusy stays true from just before the service call until finally, so taps made
            // during a send are dropped without an alert.
            if (IsBusy)
                return;

            if (SelectedTipologia == null)
            {
                await App.DisplayAlert("Selezionare una tipologia");
                return;
            }

            if (SelectedTipoPratica == null)
            {
                await App.DisplayAlert("Selezionare un tipo pratica");
                return;
            }

            if (string.IsNullOrEmpty(Email))
            {
                await App.DisplayAlert("Specificare l'indirizzo email");
                return;
            }

            if (string.IsNullOrEmpty(Messaggio))
            {
                await App.DisplayAlert("Scrivere un messaggio");
                return;
            }

            if (!OkDisclaimer)
            {
                await App.DisplayAlert("Accettare le condizioni");
                return;
            }

            IsBusy = true;

            try
            {
                // The codes parse back to the integers they were built from. The four nulls fill
                // the bank-detail slots, which a generic request does not use, and the contract id
                // is null when there is no contract.
                await Services.SendReclamoInfoAsync(
                    DataManager.UserProfile.IdUtente,
                    Email,
                    Int32.Parse(SelectedTipologia.Code),
                    Int32.Parse(SelectedTipoPratica.Code),
                    Messaggio,
                    null,
                    null,
                    null,
                    null,
                    _contratto?.IdContratto
                );

                await App.DisplayAlert("Richiesta inviata con successo");

                // Reached only when the send succeeded; on failure the error is reported and the
                // page stays open.
                OnClose?.Invoke(true);
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// SEPA send: requires category, holder, tax code, IBAN, bank and both disclaimers; email
        /// is not checked here.
        /// </summary>
        async Task InviaRichiestaSepa()
        {
            if (IsBusy)
                return;

            if (SelectedTipologia == null)
            {
                await App.DisplayAlert("Selezionare una tipologia");
                return;
            }

            if (string.IsNullOrEmpty(Intestatario))
            {
                await App.DisplayAlert("Specificare l'intestatario del conto");
                return;
            }

            if (string.IsNullOrEmpty(Cfpiva))
            {
                await App.DisplayAlert("Specificare il codice fiscale o la partita iva");
                return;
            }

            if (string.IsNullOrEmpty(Iban))
            {
                await App.DisplayAlert("Specificare l'IBAN");
                return;
            }

            if (string.IsNullOrEmpty(IstitutoDiCredito))
            {
                await App.DisplayAlert("Specificare l'Istituto di credito");
                return;
            }

            if (!OkDisclaimer || !OkDisclaimer2)
            {
                await App.DisplayAlert("Accettare le condizioni");
                return;
            }

            IsBusy = true;
            // Clearing Messaggio means the request carries no message text.
            Messaggio = null;

            if (!OkDisclaimer)
            {
                await App.DisplayAlert("Accettare le condizioni");
                return;
            }

            IsBusy = true;

            try
            {
                // -1 stands in the practice-type slot, which SEPA modes do not choose; the bank
                // details go in the slots the generic send leaves null.
                await Services.SendReclamoInfoAsync(
                    DataManager.UserProfile.IdUtente,
                    Email,
                    Int32.Parse(SelectedTipologia.Code),
                    -1,
                    Messaggio,
                    Iban,
                    Intestatario,
                    IstitutoDiCredito,
                    Cfpiva,
                    _contratto?.IdContratto
                );

                await App.DisplayAlert("Richiesta inviata con successo");

                OnClose?.Invoke(true);
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// STOP CARTA send: requires category, holder name, email, and a confirmation that matches
        /// the email; no disclaimer is checked.
        /// </summary>
        async Task InviaRichiestaStopCarta()
        {
            if (IsBusy)
                return;

            if (SelectedTipologia == null)
            {
                await App.DisplayAlert("Selezionare una tipologia");
                return;
            }

            if (string.IsNullOrEmpty(Intestatario))
            {
                await App.DisplayAlert("Specificare nome o ragione sociale");
                return;
            }

            if (string.IsNullOrEmpty(Email))
            {
                await App.DisplayAlert("Specificare l'indirizzo email");
                return;
            }

            if (!string.Equals(Email, ConfermaEmail, StringComparison.InvariantCultureIgnoreCase))
            {
                await App.DisplayAlert("Confermare l'indirizzo email");
                return;
            }

            IsBusy = true;
            Messaggio = null;

            try
            {
                // Of the bank-detail fields only the holder name is sent; IBAN, bank and tax code
                // go as null.
                await Services.SendReclamoInfoAsync(
                    DataManager.UserProfile.IdUtente,
                    Email,
                    Int32.Parse(SelectedTipologia.Code),
                    -1,
                    Messaggio,
                    null,
                    Intestatario,
                    null,
                    null,
                    _contratto?.IdContratto
                );

                await App.DisplayAlert("Richiesta inviata con successo");

                OnClose?.Invoke(true);
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
