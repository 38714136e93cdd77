/*
 * Code-behind for a page whose bound view model is created with TipoPratica.Generico, and whose
 * close signal is forwarded to the page's own OnClose. The tipologia picker's choice goes to the
 * view model before LoadTipoPratiche is called; the tipo-pratica picker's choice is stored
 * directly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;

namespace LanneRex
{
    public partial class NuovaPraticaPage : ContentPage
    {
        readonly NuovaPraticaViewModel _viewModel;
        public Action<bool> OnClose;

        public NuovaPraticaPage()
        {
            InitializeComponent();
            _viewModel = new NuovaPraticaViewModel(this, TipoPratica.Generico, null);

            BindingContext = _viewModel;
            // Callers must assign OnClose before the view model raises its close event, since the
            // lambda invokes it directly.
            _viewModel.OnClose += (reload) =>
            {
                OnClose((bool)reload);
            };
        }

        private void Tipologie_SelectedIndexChanged(object sender, EventArgs e)
        {
            _viewModel.SelectedTipologia = (GenericPickerObject)TipologiePicker.ItemsSource[TipologiePicker.SelectedIndex];
            _viewModel.LoadTipoPratiche();
        }

        private void Tipologie_Tapped(object sender, EventArgs e)
        {
            // Focus is queued on the main thread, so the tap opens the picker.
            Device.BeginInvokeOnMainThread(() => {
                TipologiePicker.Focus();
            });

        }

        private void TipoPratica_SelectedIndexChanged(object sender, EventArgs e)
        {

            // -1 means no selection; returning leaves SelectedTipoPratica unchanged instead of
            // indexing ItemsSource with -1.
            if (TipoPraticaPicker.SelectedIndex == -1)
                return;

            _viewModel.SelectedTipoPratica = (GenericPickerObject)TipoPraticaPicker.ItemsSource[TipoPraticaPicker.SelectedIndex];

        }

        private void TipoPratica_Tapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                TipoPraticaPicker.Focus();
            });
        }

    }
}
