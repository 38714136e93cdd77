/*
 * Binds a view model built from the practice type and contract to this page and relays the view
 * model's close event, with its reload flag, to the page's OnClose. Picker selections are pushed
 * into the view model before practice types are reloaded, and tapping focuses the picker.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GestisciSepaPage : ContentPage
    {
        readonly NuovaPraticaViewModel _viewModel;

        public Action<bool> OnClose;
        public GestisciSepaPage(TipoPratica tipoPratica, Contratto contratto)
        {
            InitializeComponent();

            _viewModel = new NuovaPraticaViewModel(this, tipoPratica, contratto);

            BindingContext = _viewModel;
            // The reload argument is cast to bool before it reaches OnClose.
            _viewModel.OnClose += (reload) => {

                OnClose((bool)reload);
            };
        }

        private void Tipologie_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected item is read from ItemsSource by SelectedIndex and assigned before
            // LoadTipoPratiche runs.
            _viewModel.SelectedTipologia = (GenericPickerObject)TipologiePicker.ItemsSource[TipologiePicker.SelectedIndex];
            _viewModel.LoadTipoPratiche();
        }

        private void Tipologie_Tapped(object sender, EventArgs e)
        {
            // Focus is queued onto the main thread.
            Device.BeginInvokeOnMainThread(() => {
                TipologiePicker.Focus();
            });
        }
    }
}
