using Xamarin.Forms;

namespace LanneRex
{
    /// <summary>
    /// Pagina di dettaglio per una singola pratica.
    /// </summary>
    public partial class PraticaDettaglioPage : ContentPage
    {
        /// <summary>
        /// Inizializza la pagina e il ViewModel con la pratica specificata.
        /// </summary>
        /// <param name="pratica">Pratica da visualizzare.</param>
        public PraticaDettaglioPage(Pratica pratica)
        {
            InitializeComponent();
            // Every XAML binding reads a Pratica.* path, so this view model must expose the
            // pratica as Pratica.
            BindingContext = new PraticaDettaglioViewModel(this, pratica);
        }
    }
}
