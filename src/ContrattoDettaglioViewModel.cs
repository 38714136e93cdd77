/*
 * Backs a contract detail page. It holds one SuperContratto, reloads it from Services each time
 * the page appears, and exposes commands that either open follow-up pages or send a request for
 * the contract's bill. The constructor registers every command under the same key string its
 * property getter looks up, so a key must match in both places. IsBusy is raised in the
 * constructor and cleared in LoadData's finally block; IsDettaglioVisible and IsLoaded change only
 * after a successful fetch. The SEPA and paper-stop actions read the first item of
 * ListaDettaglioContratto, so they depend on the reloaded contract having at least one detail.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class ContrattoDettaglioViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts as the constructor argument and is replaced by the fetched copy in LoadData; the
        /// parameterless commands work on whichever copy is current.
        /// </summary>
        private SuperContratto _contratto;
        /// <summary>
        /// Busy flag for the bill request only, separate from IsBusy, so the request guard does not
        /// interfere with the page-load indicator.
        /// </summary>
        private bool _isBusyRichiediDettaglio;
        private bool _isDettaglioVisible;
        /// <summary>
        /// Each command property looks up the instance the constructor registered under the
        /// identical key string, so renaming only one side breaks the binding.
        /// </summary>
        public ICommand EseguiAutoletturaCommand
        {
            get
            {
                return GetCommand("EseguiAutoletturaCommand");
            }
        }

        public ICommand VisualizzaAutolettureCommand
        {
            get
            {
                return GetCommand("VisualizzaAutolettureCommand");
            }
        }

        public ICommand AttivaSepaCommand
        {
            get
            {
                return GetCommand("AttivaSepaCommand");
            }
        }

        public ICommand AttivaStopCartaCommand
        {
            get
            {
                return GetCommand("AttivaStopCartaCommand");
            }
        }

        public ICommand RichiediDettaglioCommand
        {
            get
            {
                return GetCommand("RichiediDettaglioCommand");
            }
        }

        public ICommand RinnovaOffertaCommand
        {
            get
            {
                return GetCommand("RinnovaOffertaCommand");
            }
        }

        public ICommand VariaPotenzaCommand
        {
            get
            {
                return GetCommand("VariaPotenzaCommand");
            }
        }

        public ICommand DisdiciContrattoCommand
        {
            get
            {
                return GetCommand("DisdiciContrattoCommand");
            }
        }

        public ICommand CambiaResidenzaCommand
        {
            get
            {
                return GetCommand("CambiaResidenzaCommand");
            }
        }

        public SuperContratto Contratto
        {
            get
            {
                return this._contratto;
            }
            set
            {
                // object.Equals returns true for the same reference or for equal values under the
                // type's Equals, and no change notification is raised in either case.
                if (object.Equals(this._contratto, value))
                {
                    return;
                }
                this._contratto = value;
                OnPropertyChanged("Contratto");
            }
        }

        public bool IsBusyRichiediDettaglio
        {
            get
            {
                return this._isBusyRichiediDettaglio;
            }
            set
            {
                if (this._isBusyRichiediDettaglio == value)
                {
                    return;
                }
                this._isBusyRichiediDettaglio = value;
                // IsNotBusyRichiediDettaglio has no backing field, so its change is raised here
                // whenever this flag flips.
                OnPropertyChanged("IsNotBusyRichiediDettaglio");
                OnPropertyChanged("IsBusyRichiediDettaglio");
            }
        }

        /// <summary>
        /// Negated form of IsBusyRichiediDettaglio, for bindings that need true while no request is
        /// running.
        /// </summary>
        public bool IsNotBusyRichiediDettaglio
        {
            get
            {
                return !IsBusyRichiediDettaglio;
            }
        }

        public bool IsDettaglioVisible
        {
            get
            {
                return this._isDettaglioVisible;
            }
            set
            {
                if (this._isDettaglioVisible == value)
                {
                    return;
                }
                this._isDettaglioVisible = value;
                OnPropertyChanged("IsDettaglioVisible");
            }
        }

        public ContrattoDettaglioViewModel(Page page, SuperContratto contratto) : base(page)
        {
            this.Contratto = contratto;
            // The commands that take an item cast their parameter to Contratto, so a
            // CommandParameter of another type throws InvalidCastException inside the handler.
            AddCommand("EseguiAutoletturaCommand", new Command(async delegate (object item)
            {
                await this.EseguiAutolettura((Contratto)item);
            }));
            // The parameterless commands act on this.Contratto rather than on a bound item.
            AddCommand("AttivaSepaCommand", new Command(async delegate ()
            {
                await this.AttivaSepa();
            }));
            AddCommand("AttivaStopCartaCommand", new Command(async delegate ()
            {
                await this.AttivaStopCarta();
            }));
            AddCommand("RichiediDettaglioCommand", new Command(async delegate ()
            {
                await this.RichiediDettaglio();
            }));
            AddCommand("VisualizzaAutolettureCommand", new Command(async delegate (object item)
            {
                await this.VisualizzaAutoletture((Contratto)item);
            }));
            AddCommand("RinnovaOffertaCommand", new Command(async delegate (object item)
            {
                await this.RinnovaOfferta((Contratto)item);
            }));
            AddCommand("VariaPotenzaCommand", new Command(async delegate (object item)
            {
                await this.VariaPotenza((Contratto)item);
            }));
            AddCommand("DisdiciContrattoCommand", new Command(async delegate (object item)
            {
                await this.DisdiciContratto((Contratto)item);
            }));
            AddCommand("CambiaResidenzaCommand", new Command(async delegate (object item)
            {
                await this.CambiaResidenza((Contratto)item);
            }));
            // Marks the page busy before the first load, and LoadData's finally clears the flag
            // whether the fetch succeeds or fails.
            IsBusy = true;
        }

        /// <summary>
        /// Runs on every appearance, so coming back from a pushed page fetches the contract again.
        /// </summary>
        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            // LoadData catches its own exceptions, so a failed fetch is reported there and does
            // not surface from this async void handler.
            await LoadData();
        }

        private async Task LoadData()
        {
            try
            {
                // The fetch is keyed by the logged-in user's id and the current contract id. The
                // returned object replaces Contratto and raises a notification unless it compares
                // equal.
                this.Contratto = await Services.GetContrattoAsync(DataManager.UserProfile.IdUtente, this.Contratto.IdContratto);
                // The detail section is hidden only when IdTipoFornitura equals 4 and is shown for
                // any other value. If the fetch fails, the flag keeps its previous value, which is
                // false on the first load.
                IsDettaglioVisible = !(this.Contratto.IdTipoFornitura == 4);
                IsLoaded = true;
            }
            catch (Exception e)
            {
                // On failure IsLoaded is not set, and Contratto keeps the object that was passed
                // in.
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task EseguiAutolettura(Contratto contratto)
        {
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new EseguiAutoletturaPage(contratto), "EseguiAutolettura");
        }

        private async Task AttivaStopCarta()
        {
            // The practice type is Attiva when StatoStopCarta is false and Modifica when it is
            // true. First throws InvalidOperationException when ListaDettaglioContratto is empty,
            // and that exception is not caught here.
            GestisciStopCartaPage gestisciStopCartaPage = new GestisciStopCartaPage((!this.Contratto.StatoStopCarta) ? TipoPratica.AttivaStopCarta : TipoPratica.ModificaStopCarta, System.Linq.Enumerable.First(this.Contratto.ListaDettaglioContratto));
            // The opened page reports completion through OnClose, and the handler pops it whatever
            // the result. PopAsync is not awaited.
            gestisciStopCartaPage.OnClose += delegate (bool result)
            {
                Navigation.PopAsync();
            };
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, gestisciStopCartaPage, "AttivaStopCarta");
        }

        private async Task AttivaSepa()
        {
            // Uses the same pattern as AttivaStopCarta but keys the practice type on StatoSepa.
            GestisciSepaPage gestisciSepaPage = new GestisciSepaPage((!this.Contratto.StatoSepa) ? TipoPratica.AttivaSepa : TipoPratica.ModificaSepa, System.Linq.Enumerable.First(this.Contratto.ListaDettaglioContratto));
            gestisciSepaPage.OnClose += delegate (bool result)
            {
                Navigation.PopAsync();
            };
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, gestisciSepaPage, "AttivaSepa");
        }

        private async Task RichiediDettaglio()
        {
            // Taps made while a request is in flight return at once instead of sending it again.
            if (IsBusyRichiediDettaglio)
            {
                return;
            }
            IsBusyRichiediDettaglio = true;
            try
            {
                // Uses this.Contratto's id, which is the copy refreshed by LoadData.
                await Services.SendRichiestaBollettaAsync(DataManager.UserProfile.IdUtente, this.Contratto.IdContratto);
                await App.DisplayAlert("Richiesta inviata con successo", "", "OK", null);
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
            finally
            {
                // Cleared in finally, so the request can be sent again after either success or
                // failure.
                IsBusyRichiediDettaglio = false;
            }
        }

        private async Task VisualizzaAutoletture(Contratto contratto)
        {
            // The navigation methods pass on the Contratto supplied by the view as the command
            // parameter, not this.Contratto.
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new AutoletturePage(contratto), "VisualizzaAutoletture");
        }

        private async Task RinnovaOfferta(Contratto contratto)
        {
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new OffertePage(contratto), "RinnovaOfferta");
        }

        private async Task VariaPotenza(Contratto contratto)
        {
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new VariaPotenzaPage(contratto), "VariaPotenza");
        }

        private async Task DisdiciContratto(Contratto contratto)
        {
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new DisdiciContrattoPage(contratto), "DisdiciContratto");
        }

        private async Task CambiaResidenza(Contratto contratto)
        {
            await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new CambiaResidenzaPage(contratto), "CambiaResidenza");
        }
    }
}
