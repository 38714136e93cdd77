/*
 * Holds one supply contract as a bindable object. Every setter that stores a field skips equal
 * values. On a change it calls OnPropertyChanged for itself and for each computed property that
 * reads it, because computed properties such as StatusText, Icon or AlarmText have no setter to
 * announce their own change. Display text, colors and icon names are worked out on read from the
 * state id, the supply type id, the payment and stop-carta flags and the expiry dates. Description
 * properties search DataManager.Lookups, so those tables must be filled before they are read.
 */
using System;
using System.Linq;

namespace LanneRex
{
    public class Contratto : ObservableObject
    {
        int idContratto;
        string codiceContratto;
        string tipoContratto;
        string nomeOfferta;
        string viaIntestatario;
        int idStatoContratto;
        int idTipoFornitura;
		/// <summary>
		/// Its Offerta drives ShowAlarm, AlarmText and the HasOfferta flags; a null Fornitura or a
		/// null Offerta means no offer for those checks.
		/// </summary>
		Fornitura tipoFornitura;
		string indirizzoMailStopCarta;
		DateTime dataInizio;
		/// <summary>
		/// A year of 3000 or later is read by HasDataScadenza as no expiry. Leaving the default
		/// DateTime.MinValue makes AddMonths(-2) throw in ShowAlarm and GetAlarmText once an offer
		/// is attached.
		/// </summary>
		DateTime dataScadenza;
		bool statoSepa;
		bool statoStopCarta;
		bool tuttoPagato;
		bool stopCartaAttivabile;
		bool isIndustriale;
		int offertaAttivabileORinnovabile;
		bool isVariaPotenzaAvailable;
		bool isVariaResidenzaAvailable;
		bool isDisdettaAvailable;
		bool isDettaglioBollettaScaricabile;
		string numeroPdr;
		string potenzaImp;
		string matricolaContatore;
		int ultimaLettura;
		/// <summary>
		/// Null means no reading is known; HasDataUltimaLettura reports exactly that.
		/// </summary>
		DateTime? dataUltimaLettura;
		bool isPeriodoAutolettura;
		string iban;
		string codFiscSoggetto;
		string banca;
		string intestatarioCC;
		string intestatarioContratto;
		string residenza;

		public int IdContratto
		{
			get { return idContratto; }
			set
			{
				if (idContratto != value)
				{
					idContratto = value;
					OnPropertyChanged(nameof(IdContratto));
				}
			}
		}
		public string CodiceContratto
		{
			get { return codiceContratto; }
			set
			{
				// The ordinal comparison makes values that differ only in case count as a change,
				// while two nulls count as equal, so assigning null over null raises nothing; the
				// other string setters behave the same way.
				if (string.Equals(codiceContratto, value, StringComparison.Ordinal))
					return;

				codiceContratto = value;
				OnPropertyChanged(nameof(CodiceContratto));
			}
		}
		public string TipoContratto
		{
			get { return tipoContratto; }
			set
			{
				if (string.Equals(tipoContratto, value, StringComparison.Ordinal))
					return;

				tipoContratto = value;
				OnPropertyChanged(nameof(TipoContratto));
			}
		}
		public string NomeOfferta
		{
			get { return nomeOfferta; }
			set
			{
				if (string.Equals(nomeOfferta, value, StringComparison.Ordinal))
					return;

				nomeOfferta = value;
				OnPropertyChanged(nameof(NomeOfferta));
			}
		}
		public string ViaIntestatario
		{
			get { return viaIntestatario; }
			set
			{
				if (string.Equals(viaIntestatario, value, StringComparison.Ordinal))
					return;

				viaIntestatario = value;
				OnPropertyChanged(nameof(ViaIntestatario));
			}
		}
		public int IdStatoContratto
		{
			get { return idStatoContratto; }
			set
			{
				if (idStatoContratto != value)
				{
					// Nothing else announces IsNotClosed, StatusImage, StatusText or StatusColor,
					// so a new property derived from the state id must be added to this list or
					// bound views keep the old value.
					idStatoContratto = value;
					OnPropertyChanged(nameof(IsNotClosed));
					OnPropertyChanged(nameof(StatusImage));
					OnPropertyChanged(nameof(StatusText));
					OnPropertyChanged(nameof(StatusColor));
					OnPropertyChanged(nameof(IdStatoContratto));
				}
			}
		}
		public int IdTipoFornitura
		{
			get { return idTipoFornitura; }
			set
			{
				if (idTipoFornitura != value)
				{
					// Every property derived from the supply type id is re-announced here,
					// including CanSendAutolettura through IsGas, since none of them raises its
					// own event.
					idTipoFornitura = value;
					OnPropertyChanged(nameof(DescrizioneTipoFornitura));
					OnPropertyChanged(nameof(Icon));
					OnPropertyChanged(nameof(Color));
					OnPropertyChanged(nameof(IsLuce));
					OnPropertyChanged(nameof(IsLuceOGas));
                    OnPropertyChanged(nameof(IsGas));
                    OnPropertyChanged(nameof(CanSendAutolettura));
					OnPropertyChanged(nameof(IsRifiuti));
					OnPropertyChanged(nameof(IsNotRifiuti));
					OnPropertyChanged(nameof(IsLuceEGas));
					OnPropertyChanged(nameof(IdTipoFornitura));
				}
			}
		}
		public Fornitura TipoFornitura
		{
			get { return tipoFornitura; }
			set
			{
				// object.Equals compares through Fornitura's own Equals, by reference unless it is
				// overridden. Replacing Offerta inside the same Fornitura instance raises nothing
				// here, so the alarm and offer flags refresh only when a different instance is
				// assigned.
				if (!Equals(tipoFornitura, value))
				{
					tipoFornitura = value;
					OnPropertyChanged(nameof(ShowAlarm));
					OnPropertyChanged(nameof(AlarmText));
					OnPropertyChanged(nameof(HasOfferta));
                    OnPropertyChanged(nameof(HasDataAttivazioneOfferta));
					OnPropertyChanged(nameof(HasDataScadenzaOfferta));
					OnPropertyChanged(nameof(TipoFornitura));
				}
			}
		}
		public string IndirizzoMailStopCarta
		{
			get { return indirizzoMailStopCarta; }
			set
			{
				if (string.Equals(indirizzoMailStopCarta, value, StringComparison.Ordinal))
					return;

				indirizzoMailStopCarta = value;
				// The stop-carta description embeds this address while the service is active, so
				// it must be re-announced too.
				OnPropertyChanged(nameof(DescrizioneStopCartaText));
				OnPropertyChanged(nameof(IndirizzoMailStopCarta));
			}
		}
		public DateTime DataInizio
		{
			get { return dataInizio; }
			set
			{
				// DateTime.Equals compares ticks only, so two dates that differ only in Kind count
				// as equal and raise nothing.
				if (DateTime.Equals(dataInizio, value))
					return;

				dataInizio = value;
				OnPropertyChanged(nameof(DataInizio));
			}
		}
		public DateTime DataScadenza
		{
			get { return dataScadenza; }
			set
			{
				if (DateTime.Equals(dataScadenza, value))
					return;

				dataScadenza = value;
				// The expiry feeds HasDataScadenza, HasOfferta and the two-month alarm window, so
				// all of these are re-announced with it.
				OnPropertyChanged(nameof(HasDataScadenza));
				OnPropertyChanged(nameof(HasOfferta));
				OnPropertyChanged(nameof(ShowAlarm));
				OnPropertyChanged(nameof(AlarmText));
				OnPropertyChanged(nameof(DataScadenza));
			}
		}
		/// <summary>
		/// A date in year 3000 or later gives false here, which is the only case in which
		/// HasOfferta can be true.
		/// </summary>
		public bool HasDataScadenza => DataScadenza.Year < 3000;
		public string DescrizioneTipoFornitura
		{
			// Single throws InvalidOperationException unless exactly one lookup entry has this
			// key, and a null Value throws on ToUpperInvariant.
			get { return DataManager.Lookups.TipoFornitura.Single(x => x.Key == IdTipoFornitura).Value.ToUpperInvariant(); }
			set
			{
				if (string.Equals(DescrizioneTipoFornitura, value, StringComparison.Ordinal))
					return;

				OnPropertyChanged(nameof(DescrizioneTipoFornitura));
			}
		}
		public bool StatoSepa
		{
			get { return statoSepa; }
			set
			{
				if (statoSepa != value)
				{
					statoSepa = value;
					OnPropertyChanged(nameof(SepaText));
					OnPropertyChanged(nameof(DescrizioneSepaText));
					OnPropertyChanged(nameof(StatoSepa));
				}
			}
		}
		public bool StatoStopCarta
		{
			get { return statoStopCarta; }
			set
			{
				if (statoStopCarta != value)
				{
					statoStopCarta = value;
					// The active flag changes the button label, the description and
					// CanActivateStopCarta all at once.
					OnPropertyChanged(nameof(StopCartaText));
					OnPropertyChanged(nameof(DescrizioneStopCartaText));
					OnPropertyChanged(nameof(CanActivateStopCarta));
					OnPropertyChanged(nameof(StatoStopCarta));
				}
            }
        }
		public bool TuttoPagato
		{
			get
			{
				return tuttoPagato;
			}
			set
			{
				if (tuttoPagato != value)
				{
					tuttoPagato = value;
                    // DescrizioneStopCartaText depends on payment because GetDescrizioneStopCarta
                    // checks NonTuttoPagato before anything else.
                    OnPropertyChanged(nameof(NonTuttoPagato));
                    OnPropertyChanged(nameof(DescrizioneStopCartaText));
                    OnPropertyChanged(nameof(IconaTuttoPagato));
					OnPropertyChanged(nameof(TestoTuttoPagato));
					OnPropertyChanged(nameof(TuttoPagato));
				}
			}
		}
        public bool StopCartaAttivabile
        {
            get
            {
                return stopCartaAttivabile;
            }
            set
            {
                if (stopCartaAttivabile != value)
                {
                    stopCartaAttivabile = value;
                    OnPropertyChanged(nameof(CanActivateStopCarta));
                    OnPropertyChanged(nameof(StopCartaAttivabile));
                }
            }
        }
        public bool NonTuttoPagato => !TuttoPagato;
        public bool IsIndustriale
		{
			get
			{
				return isIndustriale;
			}
			set
			{
				if (isIndustriale != value)
				{
					isIndustriale = value;
					OnPropertyChanged(nameof(IsIndustriale));
				}
			}
		}		
        public int OffertaAttivabileORinnovabile  //ZERO PARTE L'ATTIVA, -1 NON SI PUO FARE NULLA, UNO INIZIA RINNOVO
        {
            get
            {
                return offertaAttivabileORinnovabile;
            }
            set
            {
                if (offertaAttivabileORinnovabile != value)
                {
                    offertaAttivabileORinnovabile = value;
                    // Any value other than -1, 0 or 1 leaves all three derived flags false.
                    OnPropertyChanged(nameof(IsRinnovabile));
                    OnPropertyChanged(nameof(IsAttivabile));
                    OnPropertyChanged(nameof(IsNorAttivabileOrRinnovabile));
                    OnPropertyChanged(nameof(OffertaAttivabileORinnovabile));
                }
            }
        }
        public bool IsRinnovabile => (OffertaAttivabileORinnovabile == 1);
        public bool IsAttivabile => (OffertaAttivabileORinnovabile == 0);
        public bool IsNorAttivabileOrRinnovabile => (OffertaAttivabileORinnovabile == -1);
        public bool IsVariaPotenzaAvailable
        {
            get
            {
                return isVariaPotenzaAvailable;
            }
            set
            {
                if (isVariaPotenzaAvailable != value)
                {
                    isVariaPotenzaAvailable = value;
                    OnPropertyChanged(nameof(IsVariaPotenzaAvailable));
                }
            }
        }
        public bool IsVariaResidenzaAvailable
        {
            get
            {
                return isVariaResidenzaAvailable;
            }
            set
            {
                if (isVariaResidenzaAvailable != value)
                {
                    isVariaResidenzaAvailable = value;
                    OnPropertyChanged(nameof(IsVariaResidenzaAvailable));
                }
            }
        }
        public bool IsDisdettaAvailable
        {
            get
            {
                return isDisdettaAvailable;
            }
            set
            {
                if (isDisdettaAvailable != value)
                {
                    isDisdettaAvailable = value;
                    OnPropertyChanged(nameof(IsDisdettaAvailable));
                }
            }
        }
        public bool IsDettaglioBollettaScaricabile
        {
            get
            {
                return isDettaglioBollettaScaricabile;
            }
            set
            {
                if (isDettaglioBollettaScaricabile != value)
                {
                    isDettaglioBollettaScaricabile = value;
                    OnPropertyChanged(nameof(IsDettaglioBollettaScaricabile));
                }
            }
        }
        public string NumeroPdr
        {
            get
            {
                return numeroPdr;
            }
            set
            {
                if (string.Equals(numeroPdr, value, StringComparison.Ordinal))
                    return;

                numeroPdr = value;
                OnPropertyChanged(nameof(NumeroPdr));
            }
        }
        public string PotenzaImp
        {
            get
            {
                return potenzaImp;
            }
            set
            {
                if (string.Equals(potenzaImp, value, StringComparison.Ordinal))
                    return;

                potenzaImp = value;
                OnPropertyChanged(nameof(PotenzaImp));
            }
        }
        public string MatricolaContatore
        {
            get
            {
                return matricolaContatore;
            }
            set
            {
                if (string.Equals(matricolaContatore, value, StringComparison.Ordinal))
                    return;

                matricolaContatore = value;
                OnPropertyChanged(nameof(MatricolaContatore));
            }
        }
        public int UltimaLettura
        {
            get
            {
                return ultimaLettura;
            }
            set
            {
                if (ultimaLettura != value)
                {
                    ultimaLettura = value;
                    OnPropertyChanged(nameof(UltimaLettura));
                }
            }
        }
        public DateTime? DataUltimaLettura
        {
            get
            {
                return dataUltimaLettura;
            }
            set
            {
                // Nullable Equals treats two nulls as equal and otherwise compares the dates, so
                // clearing a date that is already empty raises nothing.
                if (DataUltimaLettura.Equals(value))
                    return;

                dataUltimaLettura = value;
                OnPropertyChanged(nameof(HasDataUltimaLettura));
                OnPropertyChanged(nameof(DataUltimaLettura));
            }
        }
        public bool IsPeriodoAutolettura
        {
            get
            {
                return isPeriodoAutolettura;
            }
            set
            {
                if (isPeriodoAutolettura != value)
                {
                    isPeriodoAutolettura = value;
                    OnPropertyChanged(nameof(CanSendAutolettura));
                    OnPropertyChanged(nameof(IsPeriodoAutolettura));
                }
            }
        }
        public bool HasDataUltimaLettura => DataUltimaLettura != null;
        public bool CanSendAutolettura
        {
            get
            {
                // This is true only for a supply id of 3 inside the reading period; both the
                // IdTipoFornitura and the IsPeriodoAutolettura setters announce it.
                return (IsGas && IsPeriodoAutolettura);
            }
        }
        //CAMBIA SEMAFORI QUA
        //PerStatoContratto "264"= Verde (Aggancio Convalidato)
        //"911","912" = Rosso (Cessato)
        //Tutti Il resto = Arancio
        public bool IsNotClosed
		{
			// Only the two closed ids give false. Every other id, unknown ones included, counts as
			// open, which matches the orange default in GetStatusColor and GetStatusIcon.
			get { return IdStatoContratto != 911 && IdStatoContratto != 912; }
		}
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
		public string CodiceFiscaleSoggetto
		{
			get { return codFiscSoggetto; }
			set
			{
				if (string.Equals(codFiscSoggetto, value, StringComparison.Ordinal))
					return;

				codFiscSoggetto = value;
				OnPropertyChanged(nameof(CodiceFiscaleSoggetto));
			}
		}
		public string Banca
		{
			get { return banca; }
			set
			{
				if (string.Equals(banca, value, StringComparison.Ordinal))
					return;

				banca = value;
				OnPropertyChanged(nameof(Banca));
			}
		}
		public string IntestatarioCC
		{
			get { return intestatarioCC; }
			set
			{
				if (string.Equals(intestatarioCC, value, StringComparison.Ordinal))
					return;

				intestatarioCC = value;
				OnPropertyChanged(nameof(IntestatarioCC));
			}
		}
		public string IntestatarioContratto
		{
			get { return intestatarioContratto; }
			set
			{
				if (string.Equals(intestatarioContratto, value, StringComparison.Ordinal))
					return;

				intestatarioContratto = value;
				OnPropertyChanged(nameof(IntestatarioContratto));
			}
		}

		public string Icon => GetIcon();
		public string Color => GetColor();
		public string StatusImage => GetStatusIcon();
		/// <summary>
		/// The same rule as DescrizioneTipoFornitura applies: exactly one StatoContratto entry must
		/// match IdStatoContratto, or Single throws.
		/// </summary>
		public string StatusText => DataManager.Lookups.StatoContratto.Single(x => x.Key == IdStatoContratto).Value.ToUpperInvariant();
		public string StatusColor => GetStatusColor();
		/// <summary>
		/// With an offer present, this is true from two months before DataScadenza onwards, expired
		/// dates included, measured against local DateTime.Now. For example, an expiry three months
		/// ahead gives false and one month ahead gives true.
		/// </summary>
		public bool ShowAlarm => TipoFornitura?.Offerta != null && DateTime.Now >= DataScadenza.AddMonths(-2);
		public string AlarmText => GetAlarmText();
		public string SepaText => StatoSepa ? "MODIFICA SEPA" : "ATTIVA SEPA";
		public string StopCartaText => StatoStopCarta ? "MODIFICA STOP CARTA" : "ATTIVA STOP CARTA";
		public string DescrizioneSepaText => StatoSepa ? "Il pagamento automatico con SEPA risulta attivo" : "Non attivo il pagamento automatico. Attiva il SEPA per ottenere l'addebito diretto delle bollette.";
		public string DescrizioneStopCartaText => GetDescrizioneStopCarta();
        /// <summary>
        /// This is true while the service is already active, so it can be changed, or when
        /// StopCartaAttivabile is set.
        /// </summary>
        public bool CanActivateStopCarta => StatoStopCarta || StopCartaAttivabile;

		string GetDescrizioneStopCarta()
		{
			// The unpaid check runs first, so an inactive service with unpaid bills gets the
			// payment message even though the next check would also match. An active service shows
			// its address whether or not bills are paid, and a null address leaves only the
			// prefix.
			if (!StatoStopCarta && NonTuttoPagato)
				return "Non è possibile attivare STOP CARTA, verifica che le tue bollette siano state pagate.";

			if (!StatoStopCarta)
				return "Non presente un indirizzo email. Attiva STOP CARTA per ricevere nella tua email la fatturazione.";

			return "Servizio Stop Carta Attivo sull'indirizzo: " + IndirizzoMailStopCarta;
		}
        public bool IsLuce
        {
            get
            {
                return (IdTipoFornitura == 2);
            }
        }
        public bool IsGas
        {
            get
            {
                return (IdTipoFornitura == 3);
            }
        }
        public bool IsRifiuti
        {
            get
            {
                return (IdTipoFornitura == 1);
            }
        }
        public bool IsNotRifiuti
        {
            get
            {
                return (!IsRifiuti);
            }
        }
        public bool IsLuceOGas
		{
			// This covers only the single-commodity ids 2 and 3; the combined ids 0 and 5 give
			// false here and are reported by IsLuceEGas.
			get { return IsLuce || IsGas; }
		}
		public bool IsLuceEGas
		{
			get { return (IdTipoFornitura == 0 || IdTipoFornitura == 5); }
		}
		public string IconaTuttoPagato => TuttoPagato ? "check_verde" : "croce_rossa";
		public string TestoTuttoPagato => TuttoPagato ? " Tutte le bollette risultano pagate" : "Verifica la scadenza delle tue bollette";
		/// <summary>
		/// This is true only when an offer is attached and the contract expiry is the
		/// year-3000-or-later value, so it is false whenever HasDataScadenza is true.
		/// </summary>
		public bool HasOfferta => TipoFornitura?.Offerta != null && !HasDataScadenza;
        /// <summary>
        /// A null offer date makes the lifted Year comparison false, so a missing date and a
        /// year-3000-or-later date both give false.
        /// </summary>
        public bool HasDataAttivazioneOfferta => TipoFornitura?.Offerta != null && TipoFornitura.Offerta.DataAttivazione?.Year < 3000;
        public bool HasDataScadenzaOfferta => TipoFornitura?.Offerta != null && TipoFornitura.Offerta.DataScadenza?.Year < 3000;
        public string Residenza
        {
            get
            {
                return residenza;
            }
            set
            {
                if (string.Equals(residenza, value, StringComparison.Ordinal))
                    return;

                residenza = value;
                OnPropertyChanged(nameof(Residenza));
            }
        }

        string GetAlarmText()
		{
			// Expiry is tested before the two-month window, so a past date reads OFFERTA SCADUTA
			// rather than OFFERTA IN SCADENZA. Outside the window an empty string is returned, the
			// same as with no offer, which matches the window ShowAlarm uses.
			if (TipoFornitura?.Offerta == null)
				return string.Empty;

			var now = DateTime.Now;

			if (now >= DataScadenza)
				return "OFFERTA SCADUTA";

			if (now >= DataScadenza.AddMonths(-2))
				return "OFFERTA IN SCADENZA";
			

			return string.Empty;
		}

        string GetIcon()
        {
			// Ids 0 and 5 share the combined icon. Any id outside 0 to 5 throws when Icon is read,
			// so a new supply type needs a case here and in GetColor.
			switch (IdTipoFornitura)
			{
				case 0:
				case 5:
                    return "luce_gas";
				case 1:
					return "rifiuti";
				case 2:
					return "luce";
				case 3:
					return "gas";
				case 4:
					return "teleriscaldamento";
			}
			throw new Exception($"icona non trovato per l'idFornitura {IdTipoFornitura}");
        }

        string GetColor()
        {
            // This uses the same set of ids as GetIcon, and an unknown id throws when Color is
            // read.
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
            }
            throw new Exception($"colore non trovato per l'idFornitura {IdTipoFornitura}");
        }

        string GetStatusColor()
        {
			// This reads the field, which holds the same value as IdStatoContratto. Keep these
			// cases in step with GetStatusIcon and IsNotClosed so that the light, the color and
			// the open flag agree.
			switch (idStatoContratto)
			{
				case 264:
					return "#82c56c"; //VERDE
				case 911:
				case 912:
					return "#d0021b"; //ROSSO
				default:
					return "#f39c26"; //ARANCIONE
			}
		}
	
		string GetStatusIcon()
		{
			switch (idStatoContratto)
			{
				case 264:
					return "semaforo_verde"; //VERDE
				case 911:
				case 912:
					return "semaforo_rosso"; //ROSSO
				default:
					return "semaforo_arancio"; //ARANCIONE
			}
		}
	}
}
