/*
 * Drives the dashboard. On each appearance it loads the selected subject's bills and contracts,
 * shows the first bill, fetches the full record of the first contract, and decides whether gas
 * readings can be sent. LoadData is guarded by IsBusy, so a second appearance during a running
 * load returns early. Every service call uses Settings.LastUtenzaSelectedSuggettId rather than the
 * user id. The commands either switch MainTabbedPage tabs or push pages, and the reading command
 * fetches the chosen contract again to pick out its gas detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the first bill returned by GetBolletteAsync, or null when the list is empty, which
        /// HasUltimaBolletta reports.
        /// </summary>
        private Bolletta _ultimaBolletta;
        /// <summary>
        /// Full record of the first listed contract, whose CodiceContratto is rewritten for display
        /// in LoadData.
        /// </summary>
        private Contratto _ultimoContratto;
        private bool _hasContrattiGas;
        private bool _hasAutoletture;
        private bool _hasNotContratti;
        public ICommand GoToUltimaBollettaCommand
        {
            get
            {
                return GetCommand("GoToUltimaBollettaCommand");
            }
        }

        public ICommand GoToBolletteCommand
        {
            get
            {
                return GetCommand("GoToBolletteCommand");
            }
        }

        public ICommand GoToContrattiCommand
        {
            get
            {
                return GetCommand("GoToContrattiCommand");
            }
        }

        public ICommand GoToSendAutoletturaCommand
        {
            get
            {
                return GetCommand("GoToSendAutoletturaCommand");
            }
        }

        public Bolletta UltimaBolletta
        {
            get
            {
                return this._ultimaBolletta;
            }
            set
            {
                if (object.Equals(this._ultimaBolletta, value))
                {
                    return;
                }
                this._ultimaBolletta = value;
                // HasUltimaBolletta is derived from this field, so its change is raised together
                // with it.
                OnPropertyChanged("HasUltimaBolletta");
                OnPropertyChanged("UltimaBolletta");
            }
        }

        public Contratto UltimoContratto
        {
            get
            {
                return this._ultimoContratto;
            }
            set
            {
                if (object.Equals(this._ultimoContratto, value))
                {
                    return;
                }
                this._ultimoContratto = value;
                // HasUltimoContratto is derived from this field, so its change is raised together
                // with it.
                OnPropertyChanged("HasUltimoContratto");
                OnPropertyChanged("UltimoContratto");
            }
        }

        public bool HasContrattiGas
        {
            get
            {
                return this._hasContrattiGas;
            }
            // The setter is private, so only LoadData changes the gas flag.
            private set
            {
                if (this._hasContrattiGas == value)
                {
                    return;
                }
                this._hasContrattiGas = value;
                OnPropertyChanged("HasContrattiGas");
            }
        }

        public bool HasUltimaBolletta
        {
            get
            {
                return UltimaBolletta != null;
            }
        }

        public bool HasUltimoContratto
        {
            get
            {
                return UltimoContratto != null;
            }
        }

        public bool HasAutoletture
        {
            get
            {
                return this._hasAutoletture;
            }
            set
            {
                if (this._hasAutoletture == value)
                {
                    return;
                }
                this._hasAutoletture = value;
                OnPropertyChanged("HasNotAutoletture");
                OnPropertyChanged("HasAutoletture");
            }
        }

        public bool HasNotAutoletture
        {
            get
            {
                return !HasAutoletture;
            }
        }

        public bool HasNotContratti
        {
            get
            {
                return this._hasNotContratti;
            }
            set
            {
                if (this._hasNotContratti == value)
                {
                    return;
                }
                this._hasNotContratti = value;
                OnPropertyChanged("HasNotContratti");
            }
        }

        /// <summary>
        /// Contracts currently in their reading period. The list is refilled only when at least one
        /// qualifying gas contract exists.
        /// </summary>
        public ObservableRangeCollection<SuperContratto> Autoletture { get; } = new ObservableRangeCollection<SuperContratto>();

        public DashboardViewModel(Page page) : base(page)
        {
            AddCommand("GoToUltimaBollettaCommand", new Command(async delegate ()
            {
                // OpenPageSingleClickAsync keys single-click handling on the calling member's name,
                // here the constructor's.
                await NavigationExtensions.OpenPageSingleClickAsync(this.Navigation, new BollettaDettaglioPage(UltimaBolletta));
            }));
            // Tab switches are synchronous and need no await.
            AddCommand("GoToBolletteCommand", new Command(delegate ()
            {
                GoToBollette();
            }));
            AddCommand("GoToContrattiCommand", new Command(delegate ()
            {
                GoToContratti();
            }));
            AddCommand("GoToSendAutoletturaCommand", new Command(async delegate (object contratto)
            {
                // The parameter is cast to SuperContratto; a null parameter is handled in
                // GoToSendAutolettura.
                await GoToSendAutolettura((SuperContratto)contratto);
            }));
        }

        protected override async void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing(sender, e);
            await LoadData();
            // Set after every awaited load, whatever its outcome, not only after the first one.
            IsFirstLoad = false;
        }

        internal async Task LoadData()
        {
            // Returns at once if a load is already running, for example when OnAppearing fires
            // again before the previous call completes.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                try
                {
                    // Bills and contracts are fetched one after the other, filtered only by
                    // subject id, with null for the remaining parameters.
                    IList<Bolletta> bollette = await Services.GetBolletteAsync(this.Settings.LastUtenzaSelectedSuggettId, null, null, null, null);
                    IList<SuperContratto> contratti = await Services.GetContrattiAsync(this.Settings.LastUtenzaSelectedSuggettId, null, null, null, null);
                    // FirstOrDefault yields null for an empty list, which clears any bill shown by
                    // an earlier load.
                    UltimaBolletta = bollette.FirstOrDefault<Bolletta>();
                    if (contratti.Any<SuperContratto>())
                    {
                        HasNotContratti = false;
                        SuperContratto primoContratto = contratti.First<SuperContratto>();
                        // The first list item is used only for its id, and a second call fetches
                        // its full record, including ListaDettaglioContratto.
                        SuperContratto ultimoContratto = await Services.GetContrattoAsync(this.Settings.LastUtenzaSelectedSuggettId, primoContratto.IdContratto);
                        // With one detail of IdContratto 123 the code becomes "123". With details
                        // (123, "A") and (456, "B") it becomes "123/A 456/B". An empty detail list
                        // goes to the else branch and produces an empty string.
                        if (ultimoContratto.ListaDettaglioContratto.Count == 1)
                        {
                            ultimoContratto.CodiceContratto = ultimoContratto.ListaDettaglioContratto.Single<Contratto>().IdContratto.ToString();
                        }
                        else
                        {
                            ultimoContratto.CodiceContratto = string.Join(" ", from x in ultimoContratto.ListaDettaglioContratto
                                                                               select string.Format("{0}/{1}", x.IdContratto, x.DescrizioneTipoFornitura));
                        }
                        UltimoContratto = ultimoContratto;
                        // True when any contract is IsGas or IsLuceEGas and its IdStatoContratto
                        // is none of 911, 912 or 660. A contract with one of those codes does not
                        // count.
                        HasContrattiGas = contratti.Any<SuperContratto>(delegate (SuperContratto x)
                        {
                            if (x.IsGas || x.IsLuceEGas)
                            {
                                return x.IdStatoContratto != 911 && x.IdStatoContratto != 912 && x.IdStatoContratto != 660;
                            }
                            return false;
                        });
                        // Autoletture and HasAutoletture are updated only on this branch and
                        // otherwise keep the values from an earlier load.
                        if (HasContrattiGas)
                        {
                            // ReplaceRange swaps the whole contents in one operation instead of
                            // adding items one by one.
                            Autoletture.ReplaceRange(contratti.Where((SuperContratto x) => x.IsPeriodoAutolettura));
                            HasAutoletture = Autoletture.Any<SuperContratto>();
                            // The return inside the try still runs the outer finally, so IsBusy is
                            // cleared.
                            return;
                        }
                    }
                    else
                    {
                        // The previous subject's contract and gas flag are cleared, so they do not
                        // show for a subject with none.
                        UltimoContratto = null;
                        HasContrattiGas = false;
                        HasNotContratti = true;
                    }
                }
                catch (Exception e)
                {
                    // On failure, the properties assigned before the failing call keep their new
                    // values, and the rest keep their old ones.
                    await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void GoToBollette()
        {
            // Switching goes through the static MainTabbedPage.Instance, so that instance must
            // already be set.
            MainTabbedPage.Instance.ChangeTab(Section.Bollette);
        }

        private void GoToContratti()
        {
            MainTabbedPage.Instance.ChangeTab(Section.Contratti);
        }

        private async Task GoToSendAutolettura(SuperContratto contratto)
        {
            // A null parameter is ignored without any alert.
            if (contratto == null)
            {
                return;
            }
            // Single requires exactly one gas detail on the contract; none or several throws, and
            // like a failed fetch it is reported here, since the command handler is async.
            try
            {
                Contratto contrattoGas = (await Services.GetContrattoAsync(Settings.LastUtenzaSelectedSuggettId, contratto.IdContratto)).ListaDettaglioContratto.Single((Contratto x) => x.IsGas);
                await NavigationExtensions.OpenPageSingleClickAsync(Navigation, new EseguiAutoletturaPage(contrattoGas), "GoToSendAutolettura");
            }
            catch (Exception e)
            {
                await App.ReportException(e, "Si è verificato un errore, controllare la connessione e riprovare", true);
            }
        }
    }
}
