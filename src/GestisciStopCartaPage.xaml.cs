/*
 * Builds a view model from the practice type and contract, binds the page to it, and relays the
 * view model's close signal to OnClose. Picker selection stores the chosen item, then reloads
 * practice types.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GestisciStopCartaPage : ContentPage
    {
        private readonly NuovaPraticaViewModel _viewModel;
        public Action<bool> OnClose;
        public GestisciStopCartaPage(TipoPratica tipoPratica, Contratto contratto)
        {
            InitializeComponent();
            _viewModel = new NuovaPraticaViewModel(this, tipoPratica, contratto);
            BindingContext = _viewModel;
            _viewModel.OnClose += (reload) =>
            {
                // OnClose must be assigned before the view model closes, because invoking an
                // unassigned delegate throws.
                OnClose((bool)reload);
            };
        }
        private void Tipologie_SelectedIndexChanged(object sender, EventArgs e)
        {
            _viewModel.SelectedTipologia = (GenericPickerObject)TipologiePicker.ItemsSource[TipologiePicker.SelectedIndex];
            // Runs after the assignment so loading sees the new selection.
            _viewModel.LoadTipoPratiche();
        }
        private void Tipologie_Tapped(object sender, EventArgs e)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                TipologiePicker.Focus();
            });
        }
    }
}
