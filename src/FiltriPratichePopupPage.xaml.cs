/*
 * Shows a filter popup where an address and a supply are picked. It fills the view model's address
 * list from the given strings, binds the page to it, and copies each picker choice into it. The
 * view model's close result is passed on through OnClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace LanneRex
{
    public partial class FiltriPratichePopupPage : PopupPage
    {
        private readonly FiltriViewModel _viewModel;
        public Action<GenericFilter> OnClose;

        public FiltriPratichePopupPage(IEnumerable<string> indirizzi)
        {
            InitializeComponent();
            _viewModel = new FiltriViewModel(this);
            // The handler reads OnClose when the view model closes, so a caller can set it any
            // time before then. A null OnClose means nothing is notified.
            _viewModel.OnClose += result => { OnClose?.Invoke((GenericFilter)result); };
            // The addresses of the tab's list, each once, with the address as code and label.
            _viewModel.Indirizzi.AddRange(indirizzi.Where(x => !string.IsNullOrEmpty(x)).Distinct()
                .Select(x => new GenericPickerObject { Code = x, Description = x }), NotifyCollectionChangedAction.Add);
            BindingContext = _viewModel;
        }

        void Indirizzi_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The chosen entry is found by index in the picker's own ItemsSource.
            _viewModel.SelectedIndirizzo = (GenericPickerObject)IndirizziPicker.ItemsSource[IndirizziPicker.SelectedIndex];
        }

        void Indirizzi_Tapped(object sender, EventArgs e)
        {
            // Tapping the row focuses the picker, which opens its choice list. The call is queued
            // on the main thread.
            Device.BeginInvokeOnMainThread(() => { IndirizziPicker.Focus(); });
        }

        void Forniture_SelectedIndexChanged(object sender, EventArgs e)
        {
            _viewModel.SelectedFornitura = (GenericPickerObject)ForniturePicker.ItemsSource[ForniturePicker.SelectedIndex];
        }

        void Forniture_Tapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => { ForniturePicker.Focus(); });
        }
    }
}
