/*
 * Builds a view model from the given contract, binds the page to it, and passes the item picked in
 * the phase picker on to that view model; tapping the phase area opens the picker.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VariaPotenzaPage : ContentPage
    {
        private VariaPotenzaViewModel _viewModel;

        public VariaPotenzaPage(Contratto contratto)
        {
            // Must run first: the named controls used below stay null until the XAML is loaded.
            this.InitializeComponent();


            _viewModel = new VariaPotenzaViewModel(this, contratto);
            this.BindingContext = _viewModel;

            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS only, the power entry gets a numeric keyboard.
                this.PotenzaEntry.Keyboard = Keyboard.Numeric;
            }

        }

        private void FasiPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is chosen, which the indexer cannot take; the view
            // model receives the picked object itself, not its index.
            if (FasiPicker.SelectedIndex < 0)
                return;
            _viewModel.SelectedFase = (GenericPickerObject)FasiPicker.ItemsSource[FasiPicker.SelectedIndex];
        }

        private void Fasi_Tapped(object sender, EventArgs e)
        {
            // Focus is queued on the main thread, not called directly from the tap handler.
            Device.BeginInvokeOnMainThread(() => {
                FasiPicker.Focus();
            });
        }
    }
}
