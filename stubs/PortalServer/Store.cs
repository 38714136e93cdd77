// Stand-in for the data behind the supplier's portal web service (accounts, customer profiles,
// contracts, bills, requests, notifications, self-readings, offers, lookups) and for the records of
// the payment-link gateway: PortalServer's in-memory store, loaded at start from seed.json.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PortalServer;

public class Lookup { public int Key { get; set; } public string Value { get; set; } = ""; }

public class TipologiaLookup : Lookup { public List<Lookup> TipoPratica { get; set; } = new(); }

/// <summary>Every list of the app's LookupsResponse.</summary>
public class Lookups
{
    public List<Lookup> StatoFattura { get; set; } = new();
    public List<Lookup> StatoContratto { get; set; } = new();
    public List<Lookup> DescrizioneFornitura { get; set; } = new();
    public List<Lookup> TipoPratica { get; set; } = new();
    public List<Lookup> StatoPratica { get; set; } = new();
    public List<Lookup> StatoPagamento { get; set; } = new();
    public List<Lookup> TipoFornitura { get; set; } = new();
    public List<TipologiaLookup> TipologiaRichiesta { get; set; } = new();
    public List<Lookup> AttivaSepa { get; set; } = new();
    public List<Lookup> OtherSepa { get; set; } = new();
    public List<Lookup> StopCarta { get; set; } = new();
    public List<Lookup> OtherStopCarta { get; set; } = new();
    public List<Lookup> TipoTitolarita { get; set; } = new();
}

/// <summary>The login account; Profili are the ids of the customer profiles linked to it.</summary>
public class Account
{
    public long IdUtente { get; set; }
    public string? RagioneSociale { get; set; }
    public DateTime DataAttivazione { get; set; }
    public string? CodiceFiscale { get; set; }
    public string? Telefono { get; set; }
    public string? Cellulare { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public List<long> Profili { get; set; } = new();
}

/// <summary>A customer profile (the app's Utente) with everything that belongs to it.</summary>
public class Profile
{
    public long IdUtente { get; set; }
    public string? RagioneSociale { get; set; }
    public DateTime DataAttivazione { get; set; }
    public string? CodiceFiscale { get; set; }
    public string? PartitaIva { get; set; }
    public string? Telefono { get; set; }
    public string? Cellulare { get; set; }
    public string? Email { get; set; }
    public List<Contract> Contratti { get; set; } = new();
    public List<Bill> Bollette { get; set; } = new();
    public List<Pratica> Pratiche { get; set; } = new();
    public List<Notifica> Notifiche { get; set; } = new();
    public List<Reading> Autoletture { get; set; } = new();
}

/// <summary>The app's Contratto; a top-level one (SuperContratto) has ListaDettaglioContratto, a detail has null.</summary>
public class Contract
{
    public int IdContratto { get; set; }
    public string? CodiceContratto { get; set; }
    public string? TipoContratto { get; set; }
    public string? NomeOfferta { get; set; }
    public string? ViaIntestatario { get; set; }
    public int IdStatoContratto { get; set; }
    public int IdTipoFornitura { get; set; }
    public Fornitura? TipoFornitura { get; set; }
    public string? IndirizzoMailStopCarta { get; set; }
    public DateTime DataInizio { get; set; }
    public DateTime DataScadenza { get; set; }
    public bool StatoSepa { get; set; }
    public bool StatoStopCarta { get; set; }
    public bool TuttoPagato { get; set; }
    public bool StopCartaAttivabile { get; set; }
    public bool IsIndustriale { get; set; }
    public int OffertaAttivabileORinnovabile { get; set; }
    public bool IsVariaPotenzaAvailable { get; set; }
    public bool IsVariaResidenzaAvailable { get; set; }
    public bool IsDisdettaAvailable { get; set; }
    public bool IsDettaglioBollettaScaricabile { get; set; }
    public string? NumeroPdr { get; set; }
    public string? PotenzaImp { get; set; }
    public string? MatricolaContatore { get; set; }
    public int UltimaLettura { get; set; }
    public DateTime? DataUltimaLettura { get; set; }
    public bool IsPeriodoAutolettura { get; set; }
    public string? Iban { get; set; }
    public string? CodiceFiscaleSoggetto { get; set; }
    public string? Banca { get; set; }
    public string? IntestatarioCC { get; set; }
    public string? IntestatarioContratto { get; set; }
    public string? Residenza { get; set; }
    public List<Contract>? ListaDettaglioContratto { get; set; }
}

public class Fornitura { public string? TipoFornitura { get; set; } public Offer? Offerta { get; set; } }

/// <summary>The app's OffertaContratto.</summary>
public class Offer
{
    public int IdOfferta { get; set; }
    public string? NomeOfferta { get; set; }
    public string? DescrizioneOfferta { get; set; }
    public string? ImmagineOfferta { get; set; }
    public string? Intestatario { get; set; }
    public string? CodFisc { get; set; }
    public string? Email { get; set; }
    public string? IndirizzoFornitura { get; set; }
    public string? Pod { get; set; }
    public string? MatricolaContatore { get; set; }
    public DateTime? DataAttivazione { get; set; }
    public DateTime? DataScadenza { get; set; }
    public string? Titolo { get; set; }
    public string? MercatoRiferimento { get; set; }
    public List<OfferDocument> DocumentiOfferta { get; set; } = new();
}

public class OfferDocument { public string NomeDocumento { get; set; } = ""; public string IdDocumentiPdf { get; set; } = ""; }

/// <summary>The app's Bolletta; IdPagamento is the gateway payment id recorded by postCreatePagamento.</summary>
public class Bill
{
    public string CodiceBolletta { get; set; } = "";
    public string? NumeroFattura { get; set; }
    public string? Ocr { get; set; }
    public int IdTipoFornitura { get; set; }
    public double TotaleDaPagare { get; set; }
    public DateTime DataEmissione { get; set; }
    public DateTime? DataScadenza { get; set; }
    public int IdStatoPagamento { get; set; }
    public bool IsPagabile { get; set; }
    public bool IsInPagamento { get; set; }
    public bool Rateizzabile { get; set; }
    public string? DescrizioneRateizzazione { get; set; }
    public string? Indirizzo { get; set; }
    public string? NumeroContratto { get; set; }
    public string? Intestatario { get; set; }
    public string? Quantita { get; set; }
    public bool PdfDisponibile { get; set; }
    public string? IdBollettaPdf { get; set; }
    public bool IsDetailAvailable { get; set; }
    public string? IdDettaglioBollettaPdf { get; set; }
    [JsonIgnore] public string? IdPagamento { get; set; }
}

/// <summary>The app's Pratica (a request to the supplier).</summary>
public class Pratica
{
    public int IdPratica { get; set; }
    public int IdTipologiaRichiesta { get; set; }
    public string? TipologiaRichiesta { get; set; }
    public string? TipoPratica { get; set; }
    public int IdStatoPratica { get; set; }
    public string? StatoPratica { get; set; }
    public string? Argomento { get; set; }
    public string? CodiceTicket { get; set; }
    public string? CorpoMessaggio { get; set; }
    public DateTime DataInserimento { get; set; }
    public string? DescrizioneNumeroContratto { get; set; }
    public int IdContratto { get; set; }
    public int IdTipoFornitura { get; set; }
    public string? Indirizzo { get; set; }
    public bool Positivo { get; set; }
}

/// <summary>The app's Notifica.</summary>
public class Notifica
{
    public int Id { get; set; }
    public int Tipo { get; set; }
    public int? IdOperazione { get; set; }
    public int? IdContratto { get; set; }
    public string? CodiceBolletta { get; set; }
    public string? OcrBolletta { get; set; }
    public DateTime DataUltimaModifica { get; set; }
    public string? Titolo { get; set; }
    public string? Content { get; set; }
    public bool Letta { get; set; }
}

/// <summary>A gas self-reading of the detail contract CodiceContratto (the app's Autolettura plus the contract and converter).</summary>
public class Reading
{
    public string CodiceContratto { get; set; } = "";
    public DateTime Data { get; set; }
    public int ValoreContatore { get; set; }
    public int? ValoreConvertitore { get; set; }
    public string? Validazione { get; set; }
}

/// <summary>A payment request stored by the gateway stand-in; SentTo/SentAt are set when its link is sent.</summary>
public class GatewayPayment
{
    public string Id { get; set; } = "";
    public JsonObject Request { get; set; } = new();
    public string PaymentLink { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? SentTo { get; set; }
    public DateTime? SentAt { get; set; }
}

/// <summary>
/// The whole state. Handlers lock Sync around every read and write. Offerte maps a supply type id to
/// its offers. Tokens maps a login token to the account's IdUtente.
/// </summary>
public class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    [JsonIgnore] public object Sync { get; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<Profile> Profiles { get; set; } = new();
    public Dictionary<int, List<Offer>> Offerte { get; set; } = new();
    public Lookups Lookups { get; set; } = new();
    [JsonIgnore] public Dictionary<string, long> Tokens { get; } = new();
    [JsonIgnore] public List<GatewayPayment> Payments { get; } = new();

    public static Store Load(string path) =>
        JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("empty seed " + path);

    public Account? AccountForToken(string? token) =>
        token != null && Tokens.TryGetValue(token, out var id) ? Accounts.FirstOrDefault(a => a.IdUtente == id) : null;

    /// <summary>The profile only when it is linked to the account.</summary>
    public Profile? LinkedProfile(Account account, long idUtente) =>
        account.Profili.Contains(idUtente) ? Profiles.FirstOrDefault(p => p.IdUtente == idUtente) : null;

    /// <summary>Top-level contracts and their details, each with the top-level contract it belongs to.</summary>
    public static IEnumerable<(Contract Contract, Contract Super)> AllContracts(Profile p) =>
        p.Contratti.SelectMany(s => new[] { (s, s) }.Concat((s.ListaDettaglioContratto ?? new()).Select(d => (d, s))));

    public int NextPraticaId() => Profiles.SelectMany(p => p.Pratiche).Select(x => x.IdPratica).DefaultIfEmpty(0).Max() + 1;

    public int NextNotificaId() => Profiles.SelectMany(p => p.Notifiche).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;

    public string Lookup(List<Lookup> list, int key) => list.FirstOrDefault(x => x.Key == key)?.Value ?? "";

    /// <summary>Bill PDFs (bill and bill detail) of the profiles linked to the account: id -> title.</summary>
    public string? BillPdfTitle(Account account, string id) =>
        Profiles.Where(p => account.Profili.Contains(p.IdUtente)).SelectMany(p => p.Bollette).Select(b =>
            b.PdfDisponibile && b.IdBollettaPdf == id ? $"Bolletta n. {b.NumeroFattura} ({b.CodiceBolletta})"
            : b.IsDetailAvailable && b.IdDettaglioBollettaPdf == id ? $"Dettaglio bolletta n. {b.NumeroFattura} ({b.CodiceBolletta})"
            : null).FirstOrDefault(t => t != null);

    /// <summary>Offer documents of the catalog and of the contracts' current offers: id -> title.</summary>
    public string? OfferPdfTitle(string id) =>
        Offerte.Values.SelectMany(x => x)
            .Concat(Profiles.SelectMany(AllContracts).Select(c => c.Contract.TipoFornitura?.Offerta).OfType<Offer>())
            .SelectMany(o => o.DocumentiOfferta.Select(d => (o, d)))
            .Where(x => x.d.IdDocumentiPdf == id).Select(x => $"{x.d.NomeDocumento} - {x.o.NomeOfferta}").FirstOrDefault();

    /// <summary>A minimal valid one-page PDF whose text is the given lines.</summary>
    public static byte[] MakePdf(params string[] lines)
    {
        static string Esc(string s) => new string(s.Select(ch => ch < 128 ? ch : '?').ToArray())
            .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var text = new StringBuilder("BT /F1 14 Tf 50 790 Td 18 TL\n");
        foreach (var l in lines) text.Append('(').Append(Esc(l)).Append(") Tj T*\n");
        text.Append("ET");
        var stream = text.ToString();
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(stream)} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(sb.ToString()));
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.ASCII.GetByteCount(sb.ToString());
        sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
