/*
 * Builds the contract detail page, exposes it via ContrattoDettaglioReferencePage, logs telemetry
 * on each appearance and sends the hardware back button to a close command.
 */
using Xamarin.Forms;

namespace LanneRex
{
    public partial class ContrattoDettaglioPage : ContentPage
    {
        public ContrattoDettaglioPage()
        {
            InitializeComponent();
            ContrattoDettaglioReferencePage = this;
            BindableLayout.SetItemTemplate(dettagliLayout, CreateContrattoTemplate());
            BackgroundColor = Color.White;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.Logger.TrackEvent(AppSettings.EventoTelemetria.NavigazioneDettaglioContratto);
        }

        protected override bool OnBackButtonPressed()
        {
            DetailsContrattoExt.CloseDetailsCommand.Execute(null);
            // Returning true marks the press as handled, so the platform does not pop the page
            // itself and closing is left to the command.
            return true;
        }
    }
}
