/*
 * Code-behind for a Xamarin.Forms page: the constructor builds a view model from the offer and
 * contract, passing the page itself, and binds it; picker events copy the chosen entry into that
 * view model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OffertaDettaglioPage : ContentPage
    {
        readonly OffertaDettaglioViewModel _viewModel;
        public OffertaDettaglioPage(OffertaContratto offerta, Contratto contratto)
        {
            InitializeComponent();

            _viewModel = new OffertaDettaglioViewModel(this, offerta, contratto);
            BindingContext = _viewModel;
        }

        private void Titolarita_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Indexes ItemsSource by the picker's index and casts, so its items must be
            // GenericPickerObject.
            _viewModel.SelectedTitolarita = (GenericPickerObject)TitolaritaPicker.ItemsSource[TitolaritaPicker.SelectedIndex];
        }

        void Titolarita_Tapped(object sender, EventArgs e)
        {
            // Focusing the picker opens it, queued on the main thread.
            Device.BeginInvokeOnMainThread(() => TitolaritaPicker.Focus());
        }
    }
}
