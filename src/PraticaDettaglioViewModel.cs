/*
 * Holds one practice, passed in by the caller, for its detail page to bind to.
 */
using Xamarin.Forms;

namespace LanneRex
{
    public class PraticaDettaglioViewModel : BaseViewModel
    {
        public Pratica Pratica { get; }

        public PraticaDettaglioViewModel(Page page, Pratica pratica) : base(page)
        {
            Pratica = pratica;
        }
    }
}
