/*
 * Builds a filter from four pickers (address, supply type, state, year) and hands it back to the
 * caller through OnClose. The supply-type list comes from the DataManager lookups, the year list
 * holds the current year and the four before it, and Indirizzi and Stati are not filled in this
 * class. FilterCommand copies the picked Codes into a GenericFilter and leaves null for any unset
 * picker, while CancelCommand hands back null. GenericFilter.Accetta then tests a supply type and
 * an address against such a filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    /// <summary>
    /// Each property holds the Code of a picked item, or null when that picker was left unset.
    /// </summary>
    public class GenericFilter
    {
        public string Indirizzo { get; set; }
        public string Fornitura { get; set; }
        public string Stato { get; set; }
        public string Anno { get; set; }

        /// <summary>True when the supply type and the address pass the supply and address filters.</summary>
        public bool Accetta(int idTipoFornitura, string indirizzo) =>
            (Fornitura == null || idTipoFornitura.ToString() == Fornitura) && (Indirizzo == null || indirizzo == Indirizzo);
    }

    public class FiltriViewModel : BaseViewModel
    {
        public ObservableRangeCollection<GenericPickerObject> Indirizzi { get; } = new ObservableRangeCollection<GenericPickerObject>();
        public ObservableRangeCollection<GenericPickerObject> Forniture { get; } = new ObservableRangeCollection<GenericPickerObject>();
        public ObservableRangeCollection<GenericPickerObject> Stati { get; } = new ObservableRangeCollection<GenericPickerObject>();
        public ObservableRangeCollection<GenericPickerObject> Anni { get; } = new ObservableRangeCollection<GenericPickerObject>();

        public ICommand FilterCommand => GetCommand("FilterCommand");
        public ICommand CancelCommand => GetCommand("CancelCommand");

        private GenericPickerObject _selectedIndirizzo;
        public GenericPickerObject SelectedIndirizzo
        {
            get => _selectedIndirizzo;
            set
            {
                // This is object.Equals, so it uses GenericPickerObject's own equality, which is
                // reference equality unless that type overrides Equals.
                if (Equals(_selectedIndirizzo, value))
                    return;

                _selectedIndirizzo = value;
                OnPropertyChanged(nameof(SelectedIndirizzo));
            }
        }

        private GenericPickerObject _selectedFornitura;
        public GenericPickerObject SelectedFornitura
        {
            get => _selectedFornitura;
            set
            {
                if (Equals(_selectedFornitura, value))
                    return;

                _selectedFornitura = value;
                OnPropertyChanged(nameof(SelectedFornitura));
            }
        }

        private GenericPickerObject _selectedStato;
        public GenericPickerObject SelectedStato
        {
            get => _selectedStato;
            set
            {
                if (Equals(_selectedStato, value))
                    return;

                _selectedStato = value;
                OnPropertyChanged(nameof(SelectedStato));
            }
        }

        private GenericPickerObject _selectedAnno;
        public GenericPickerObject SelectedAnno
        {
            get => _selectedAnno;
            set
            {
                if (Equals(_selectedAnno, value))
                    return;

                _selectedAnno = value;
                OnPropertyChanged(nameof(SelectedAnno));
            }
        }

        public FiltriViewModel(Page page) : base(page)
        {
            AddCommand("FilterCommand", new Command(() => Filter()));
            AddCommand("CancelCommand", new Command(() => Cancel()));

            // Each lookup key becomes a Code string, so a match in Accetta depends on that string
            // being equal to the supply id's ToString().
            Forniture.AddRange(DataManager.Lookups.TipoFornitura.Select(x => new GenericPickerObject { Code = x.Key.ToString(), Description = x.Value }), System.Collections.Specialized.NotifyCollectionChangedAction.Add);

            // Counts down from the current year: if the current year is Y, the list holds Y, Y-1,
            // Y-2, Y-3 and Y-4 in that order.
            var anni = new List<int>(5);
            var now = DateTime.Now.Year;
            for (int i = 0; i < 5; i++)
                anni.Add(now - i);

            Anni.AddRange(anni.Select(x => new GenericPickerObject { Code = x.ToString(), Description = x.ToString() }), System.Collections.Specialized.NotifyCollectionChangedAction.Add);
        }

        private void Filter()
        {
            // When all four pickers are unset, nothing is handed back and OnClose is not raised at
            // all.
            if (SelectedStato == null && SelectedIndirizzo == null && SelectedFornitura == null && SelectedAnno == null)
                return;

            // The null-conditional call skips the invocation when no handler is attached to
            // OnClose.
            OnClose?.Invoke(new GenericFilter
            {
                Indirizzo = SelectedIndirizzo?.Code,
                Fornitura = SelectedFornitura?.Code,
                Stato = SelectedStato?.Code,
                Anno = SelectedAnno?.Code
            });
        }

        private void Cancel()
        {
            // Cancelling passes null. This differs from Filter, which does not raise OnClose at
            // all when every picker is unset.
            OnClose?.Invoke(null);
        }
    }
}
