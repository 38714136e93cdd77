/*
 * A filter popup that builds a view model, fills its address list and binds to it. It passes the
 * view model's close result on to OnClose. Picker selections write the chosen item back into the
 * view model, and tapping a row focuses its picker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace LanneRex
{
    public partial class FiltriContrattiPopupPage
	{
        private readonly FiltriViewModel _viewModel;
        /// <summary>
        /// Called with the filter when the view model closes; if it is left null, closing does
        /// nothing here.
        /// </summary>
        public Action<GenericFilter> OnClose;

        public FiltriContrattiPopupPage(IEnumerable<string> indirizzi)
        {
            InitializeComponent();

            _viewModel = new FiltriViewModel(this);
            _viewModel.OnClose += result =>
            {
                // The result is cast to GenericFilter before it is passed on.
                OnClose?.Invoke((GenericFilter)result);
            };
            // The addresses of the tab's list, each once, with the address as code and label.
            _viewModel.Indirizzi.AddRange(indirizzi.Where(x => !string.IsNullOrEmpty(x)).Distinct()
                .Select(x => new GenericPickerObject { Code = x, Description = x }), NotifyCollectionChangedAction.Add);
            BindingContext = _viewModel;
        }

        #region Eventi
        private void Indirizzi_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stores the item at the picker's SelectedIndex as the view model's chosen address.
            _viewModel.SelectedIndirizzo = (GenericPickerObject)IndirizziPicker.ItemsSource[IndirizziPicker.SelectedIndex];
        }

        private void Indirizzi_Tapped(object sender, EventArgs e)
        {
            // Focusing the picker is queued on the main thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                this.IndirizziPicker.Focus();
            });
        }

        private void Forniture_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same pattern as addresses, for the supply picker.
            _viewModel.SelectedFornitura = (GenericPickerObject)ForniturePicker.ItemsSource[ForniturePicker.SelectedIndex];
        }

        private void Forniture_Tapped(object sender, EventArgs e)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                this.ForniturePicker.Focus();
            });
        }
        #endregion
    }
}
