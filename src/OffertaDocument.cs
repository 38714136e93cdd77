/*
 * Pairs a document's display name with its PDF document id.
 */
namespace LanneRex
{
    public class OffertaDocument
    {
        public string NomeDocumento { get; set; }
        public string IdDocumentiPdf { get; set; }
    }
}
