/*
 * Popup page for choosing a status filter. It fills the view model's status list, binds the page
 * to that view model, and passes the view model's close result to OnClose as a GenericFilter.
 */
using System;
using System.Linq;
using System.Collections.Specialized;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    public partial class FiltriBollettePopupPage : PopupPage
    {
        private readonly FiltriViewModel _viewModel;
        public Action<GenericFilter> OnClose;

        #region Costruttore

        public FiltriBollettePopupPage()
        {
            InitializeComponent();
            _viewModel = new FiltriViewModel(this);
            // The close result must be a GenericFilter for the cast to succeed; if OnClose has no
            // subscriber, nothing happens.
            _viewModel.OnClose += result => { OnClose?.Invoke((GenericFilter)result); };

            _viewModel.Stati.Clear();
            // The entry with code "-1" is added first, ahead of the lookup statuses.
            _viewModel.Stati.Add(new GenericPickerObject { Code = "-1", Description = "tutti" });
            _viewModel.Stati.AddRange(DataManager.Lookups.StatoFattura.Select(x => new GenericPickerObject
            {
                Code = x.Key.ToString(),
                Description = x.Value
            }), NotifyCollectionChangedAction.Add);

            BindingContext = _viewModel;
        }

        #endregion

        #region Picker Handlers

        private void Stati_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected item is read from the picker's ItemsSource by index and stored on the
            // view model.
            _viewModel.SelectedStato = (GenericPickerObject)StatiPicker.ItemsSource[StatiPicker.SelectedIndex];
        }

        private void Stati_Tapped(object sender, EventArgs e)
        {
            // Focusing the picker on the main thread opens it when the user taps around it.
            Device.BeginInvokeOnMainThread(() => StatiPicker.Focus());
        }

        #endregion
    }
}
