/*
 * Declares the shared enumerations for practice kinds, app sections and badge placement, plus a
 * static class of integer notification-kind codes.
 */
namespace LanneRex
{
    public enum TipoPratica
    {
        Generico,
        AttivaSepa,
        ModificaSepa,
        AttivaStopCarta,
        ModificaStopCarta,
    }
    
    public enum Section
    {
        Dashboard,
        Bollette,
        Contratti,
        Pratiche,
        Notifiche
    }

    public enum BadgePosition
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft,
        Center,
        TopCenter,
        BottomCenter,
        LeftCenter,
        RightCenter,
    }
    
    /// <summary>
    /// Kept as int constants rather than an enum, so the codes compare directly with plain integers
    /// without a cast; they run 1 to 4, leaving 0 unused by any named kind.
    /// </summary>
    public static class TipoNotifica
    {
        public const int ScadenzaOfferta = 1;
        public const int EmissioneBolletta = 2;
        public const int ScadenzaBolletta = 3;
        public const int PromemoriaLettura = 4;
    }
}
