// Stand-in for the supplier's portal web service (src/Services.cs, routes under /portal/, token
// header) and for the ClicPay payment-link gateway (src/ClicPayServices.cs, routes at the root),
// working on the in-memory Store loaded from seed.json.
// Run: dotnet run --project stubs/PortalServer -- --urls http://127.0.0.1:5080
// Tests: PortalServerHost.Create(args) builds the app without running it; the Store is a singleton.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using PortalServer;

PortalServerHost.Create(args).Run();

namespace PortalServer
{
    /// <summary>Union of the fields of the app's POST bodies (the object inside the container).</summary>
    public class PortalRequest
    {
        public long IdUtente { get; set; }
        public string? CodiceContratto { get; set; }
        public int? IdContratto { get; set; }
        public string? CodiceBolletta { get; set; }
        public string? IdPagamento { get; set; }
        public string? Ocr { get; set; }
        public int ValoreContatore { get; set; }
        public int ValoreConvertitore { get; set; }
        public int Id { get; set; }
        public int IdTipologiaRichiesta { get; set; }
        public int IdTipoPratica { get; set; }
        public string? Email { get; set; }
        public string? Messaggio { get; set; }
        public string? Intestatario { get; set; }
        public string? Cfpiva { get; set; }
        public string? Banca { get; set; }
        public string? Iban { get; set; }
        public string? Telefono { get; set; }
        public string? Cellulare { get; set; }
        public string? Password { get; set; }
        public bool Fascia1 { get; set; }
        public bool Fascia2 { get; set; }
        public bool Fascia3 { get; set; }
        public string? DocumentoFronte { get; set; }
        public string? DocumentoRetro { get; set; }
        public string? PotenzaRichiesta { get; set; }
        public string? Fase { get; set; }
        public string? Comune { get; set; }
        public string? Indirizzo { get; set; }
        public string? Civico { get; set; }
        public string? Nominativo { get; set; }
        public string? Localita { get; set; }
        public string? Cap { get; set; }
        public DateTimeOffset? DataDisdetta { get; set; }
        public int OffertaId { get; set; }
        public int IdTipoTitolarita { get; set; }
        public int IdTipoFornitura { get; set; }
        public string? DocIdentitaFronte { get; set; }
        public string? DocIdentitaRetro { get; set; }
    }

    public static class PortalServerHost
    {
        /// <summary>Category of the requests made by the contract/bill service calls (not a generic information/complaint request).</summary>
        const int ServiceCategory = 3;
        const string ServiceCategoryName = "Richiesta di servizio";

        /// <summary>
        /// Builds the server (routes + Store from seed.json beside the assembly, or --seed PATH) without
        /// running it. The Store is app.Services.GetRequiredService&lt;Store&gt;().
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            if (!File.Exists(seed))
                seed = Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location) ?? ".", "seed.json");
            builder.Services.AddSingleton(Store.Load(seed));
            var app = builder.Build();
            MapPortal(app);
            MapGateway(app);
            return app;
        }

        static IResult Json(object? value) => Results.Json(value, Store.Json);
        static IResult Forbidden() => Results.Text("Utente non associato all'account", statusCode: 403);
        static Account Acc(HttpContext c) => (Account)c.Items["account"]!;

        static object Utente(long id, string? ragioneSociale, DateTime dataAttivazione, string? cf, string? tel, string? cell, string? email) =>
            new { idUtente = id, ragioneSociale, dataAttivazione, codiceFiscale = cf, telefono = tel, cellulare = cell, email };

        static object Utente(Profile p) => Utente(p.IdUtente, p.RagioneSociale, p.DataAttivazione, p.CodiceFiscale, p.Telefono, p.Cellulare, p.Email);

        /// <summary>The object under the container name (exact case, as the app sends it), or null.</summary>
        static async Task<JsonObject?> ReadContainer(HttpRequest request, string container)
        {
            try
            {
                return (await JsonNode.ParseAsync(request.Body)) is JsonObject o && o[container] is JsonObject inner ? inner : null;
            }
            catch (JsonException) { return null; }
        }

        static async Task<PortalRequest?> ReadRequest(HttpRequest request, string container)
        {
            var inner = await ReadContainer(request, container);
            try { return inner?.Deserialize<PortalRequest>(Store.Json); }
            catch (JsonException) { return null; }
        }

        static IResult BadBody(string container) => Results.BadRequest($"Corpo atteso: {{\"{container}\":{{...}}}}");

        static string Fasce(PortalRequest r)
        {
            var f = new[] { r.Fascia1 ? "8-12" : null, r.Fascia2 ? "12-14" : null, r.Fascia3 ? "14-18" : null }.OfType<string>().ToList();
            return f.Count == 0 ? "nessuna" : string.Join(", ", f);
        }

        static string Contatti(PortalRequest r) =>
            $"Contatti: telefono {r.Telefono}, cellulare {r.Cellulare}, email {r.Email}; fasce orarie di contatto: {Fasce(r)}. " +
            $"Documento d'identità: fronte {(string.IsNullOrEmpty(r.DocumentoFronte) ? "non allegato" : "allegato")}, retro {(string.IsNullOrEmpty(r.DocumentoRetro) ? "non allegato" : "allegato")}.";

        static Pratica AddPratica(Store s, Profile p, int idTipologia, string tipologia, string tipoPratica, string argomento, string? messaggio, Contract? c)
        {
            var id = s.NextPraticaId();
            var now = DateTime.Now;
            var pratica = new Pratica
            {
                IdPratica = id,
                IdTipologiaRichiesta = idTipologia,
                TipologiaRichiesta = tipologia,
                TipoPratica = tipoPratica,
                IdStatoPratica = 4,
                StatoPratica = s.Lookup(s.Lookups.StatoPratica, 4),
                Argomento = argomento,
                CodiceTicket = $"TK-{now:yyyy}-{id:D6}",
                CorpoMessaggio = messaggio,
                DataInserimento = now,
                DescrizioneNumeroContratto = c?.CodiceContratto,
                IdContratto = c?.IdContratto ?? 0,
                IdTipoFornitura = c?.IdTipoFornitura ?? -1,
                Indirizzo = c?.ViaIntestatario,
            };
            p.Pratiche.Add(pratica);
            return pratica;
        }

        /// <summary>A service request (power change, cancellation, ...) on a contract of a linked profile.</summary>
        static IResult ServiceRequest(HttpContext ctx, PortalRequest? r, string container, int tipoPratica,
            Func<Profile, PortalRequest, Contract?> findContract, Func<Profile, PortalRequest, Contract, object> message)
        {
            if (r == null) return BadBody(container);
            var s = ctx.RequestServices.GetRequiredService<Store>();
            lock (s.Sync)
            {
                var p = s.LinkedProfile(Acc(ctx), r.IdUtente);
                if (p == null) return Forbidden();
                var c = findContract(p, r);
                if (c == null) return Results.NotFound("Contratto non trovato");
                // The message builder answers the request's text, or an IResult that refuses it.
                var text = message(p, r, c);
                if (text is IResult refused) return refused;
                var name = s.Lookup(s.Lookups.TipoPratica, tipoPratica);
                AddPratica(s, p, ServiceCategory, ServiceCategoryName, name, name, (string)text, c);
                return Results.Ok();
            }
        }

        static Contract? ByCode(Profile p, string? code) =>
            Store.AllContracts(p).Select(x => x.Contract).FirstOrDefault(c => c.CodiceContratto == code);

        static Contract? ById(Profile p, int? id) =>
            Store.AllContracts(p).Select(x => x.Contract).FirstOrDefault(c => c.IdContratto == id);

        static void MapPortal(WebApplication app)
        {
            app.MapPost("/portal/login", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadContainer(ctx.Request, "Credentials");
                if (r == null) return BadBody("Credentials");
                var user = (string?)r["username"];
                var password = (string?)r["password"];
                lock (s.Sync)
                {
                    var acc = s.Accounts.FirstOrDefault(a => string.Equals(a.Email, user?.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == password);
                    if (acc == null) return Json(new { message = "Email o password errati" });
                    var token = Guid.NewGuid();
                    s.Tokens[token.ToString()] = acc.IdUtente;
                    return Json(new { token, userId = acc.IdUtente.ToString(CultureInfo.InvariantCulture) });
                }
            });

            var api = app.MapGroup("/portal").AddEndpointFilter(async (ctx, next) =>
            {
                var s = ctx.HttpContext.RequestServices.GetRequiredService<Store>();
                Account? acc;
                lock (s.Sync) acc = s.AccountForToken(ctx.HttpContext.Request.Headers["token"].FirstOrDefault());
                if (acc == null) return Results.Unauthorized();
                ctx.HttpContext.Items["account"] = acc;
                return await next(ctx);
            });

            api.MapPost("/logout", (HttpContext ctx, Store s) =>
            {
                lock (s.Sync) s.Tokens.Remove(ctx.Request.Headers["token"].ToString());
                return Results.Ok();
            });

            api.MapGet("/getListaUtenze", (HttpContext ctx, Store s) =>
            {
                lock (s.Sync)
                {
                    var acc = Acc(ctx);
                    return Json(acc.Profili.Select(id => s.Profiles.FirstOrDefault(p => p.IdUtente == id)).OfType<Profile>().Select(Utente).ToList());
                }
            });

            api.MapGet("/getAccountInfo", (HttpContext ctx, Store s) =>
            {
                lock (s.Sync)
                {
                    var a = Acc(ctx);
                    return Json(Utente(a.IdUtente, a.RagioneSociale, a.DataAttivazione, a.CodiceFiscale, a.Telefono, a.Cellulare, a.Email));
                }
            });

            api.MapGet("/getProfileInfo", (HttpContext ctx, Store s, long idUtente) =>
            {
                lock (s.Sync)
                {
                    var p = s.LinkedProfile(Acc(ctx), idUtente);
                    return p == null ? Forbidden() : Json(Utente(p));
                }
            });

            api.MapGet("/getLookUp", (Store s) => { lock (s.Sync) return Json(s.Lookups); });

            // Reads of one linked profile's data.
            void MapProfileGet(string route, Func<HttpContext, Store, Profile, IResult> read) =>
                api.MapGet(route, (HttpContext ctx, Store s, long idUtente) =>
                {
                    lock (s.Sync)
                    {
                        var p = s.LinkedProfile(Acc(ctx), idUtente);
                        return p == null ? Forbidden() : read(ctx, s, p);
                    }
                });

            MapProfileGet("/getListaBollette", (ctx, s, p) => Json(p.Bollette.OrderByDescending(b => b.DataEmissione).ToList()));

            MapProfileGet("/getDettaglioBolletta", (ctx, s, p) =>
            {
                var code = ctx.Request.Query["codiceBolletta"].ToString();
                var ocr = ctx.Request.Query["ocr"].ToString();
                var bill = p.Bollette.FirstOrDefault(b => b.CodiceBolletta == code && (ocr.Length == 0 || b.Ocr == ocr));
                return bill == null ? Results.NotFound("Bolletta non trovata") : Json(bill);
            });

            MapProfileGet("/getListaContratti", (ctx, s, p) => Json(p.Contratti));

            MapProfileGet("/getDettaglioContratti", (ctx, s, p) =>
            {
                var c = int.TryParse(ctx.Request.Query["idContratto"], out var id) ? p.Contratti.FirstOrDefault(x => x.IdContratto == id) : null;
                return c == null ? Results.NotFound("Contratto non trovato") : Json(c);
            });

            MapProfileGet("/getListaPratiche", (ctx, s, p) => Json(p.Pratiche.OrderByDescending(x => x.DataInserimento).ToList()));

            MapProfileGet("/getListaNotifiche", (ctx, s, p) =>
                Json(new { listaNotifiche = p.Notifiche.OrderByDescending(n => n.DataUltimaModifica).ToList() }));

            MapProfileGet("/getListaAutoletture", (ctx, s, p) =>
            {
                var c = ByCode(p, ctx.Request.Query["codiceContratto"].ToString());
                if (c == null) return Results.NotFound("Contratto non trovato");
                var codes = new[] { c.CodiceContratto }.Concat((c.ListaDettaglioContratto ?? new()).Select(d => d.CodiceContratto)).ToHashSet();
                return Json(p.Autoletture.Where(a => codes.Contains(a.CodiceContratto)).OrderByDescending(a => a.Data)
                    .Select(a => new { data = a.Data, valoreContatore = a.ValoreContatore, validazione = a.Validazione }).ToList());
            });

            api.MapGet("/getListaOfferte", (Store s, int idTipoFornitura) =>
            {
                lock (s.Sync) return Json(s.Offerte.TryGetValue(idTipoFornitura, out var list) ? list : new List<Offer>());
            });

            MapProfileGet("/getDettaglioOfferta", (ctx, s, p) =>
            {
                var q = ctx.Request.Query;
                var c = int.TryParse(q["idContratto"], out var idc) ? ById(p, idc) : null;
                if (c == null) return Results.NotFound("Contratto non trovato");
                int.TryParse(q["idTipoFornitura"], out var tipo);
                int.TryParse(q["idOfferta"], out var ido);
                var o = s.Offerte.TryGetValue(tipo, out var list) ? list.FirstOrDefault(x => x.IdOfferta == ido) : null;
                if (o == null) return Results.NotFound("Offerta non trovata");
                var acc = Acc(ctx);
                return Json(new Offer
                {
                    IdOfferta = o.IdOfferta, NomeOfferta = o.NomeOfferta, DescrizioneOfferta = o.DescrizioneOfferta,
                    ImmagineOfferta = o.ImmagineOfferta, DataAttivazione = o.DataAttivazione, DataScadenza = o.DataScadenza,
                    Titolo = o.Titolo, MercatoRiferimento = o.MercatoRiferimento, DocumentiOfferta = o.DocumentiOfferta,
                    Intestatario = c.IntestatarioContratto ?? p.RagioneSociale, CodFisc = c.CodiceFiscaleSoggetto ?? p.CodiceFiscale,
                    Email = p.Email ?? acc.Email, IndirizzoFornitura = c.ViaIntestatario, Pod = c.NumeroPdr, MatricolaContatore = c.MatricolaContatore,
                });
            });

            api.MapGet("/getPdf", (HttpContext ctx, Store s, string id) =>
            {
                string? title;
                lock (s.Sync) title = s.BillPdfTitle(Acc(ctx), id);
                return title == null ? Results.NotFound() : Results.File(Store.MakePdf(title, "Documento " + id), "application/pdf", id + ".pdf");
            });

            api.MapGet("/getPdfOfferte", (Store s, string id) =>
            {
                string? title;
                lock (s.Sync) title = s.OfferPdfTitle(id);
                return title == null ? Results.NotFound() : Results.File(Store.MakePdf(title, "Documento " + id), "application/pdf", id + ".pdf");
            });

            api.MapPost("/postSaveAutolettura", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadRequest(ctx.Request, "AutoletturaData");
                if (r == null) return BadBody("AutoletturaData");
                lock (s.Sync)
                {
                    var p = s.LinkedProfile(Acc(ctx), r.IdUtente);
                    if (p == null) return Forbidden();
                    var found = Store.AllContracts(p).FirstOrDefault(x => x.Contract.CodiceContratto == r.CodiceContratto);
                    if (found.Contract == null) return Results.NotFound("Contratto non trovato");
                    // A top-level code stands for its single gas detail.
                    var gas = found.Contract.ListaDettaglioContratto is { } details ? details.Where(d => d.IdTipoFornitura == 3).ToList() : new() { found.Contract };
                    if (gas.Count != 1 || gas[0].IdTipoFornitura != 3) return Results.BadRequest("L'autolettura è prevista solo per le forniture gas");
                    var detail = gas[0];
                    if (!detail.IsPeriodoAutolettura) return Results.Conflict("Il contratto non è nel periodo di autolettura");
                    if (r.ValoreContatore < 0) return Results.BadRequest("Valore del contatore non valido");
                    var now = DateTime.Now;
                    p.Autoletture.Add(new Reading
                    {
                        CodiceContratto = detail.CodiceContratto ?? "",
                        Data = now,
                        ValoreContatore = r.ValoreContatore,
                        ValoreConvertitore = detail.IsIndustriale ? r.ValoreConvertitore : null,
                        Validazione = "In attesa di validazione",
                    });
                    var super = found.Super;
                    foreach (var c in super.ListaDettaglioContratto?.Count == 1 ? new[] { detail, super } : new[] { detail })
                    {
                        c.UltimaLettura = r.ValoreContatore;
                        c.DataUltimaLettura = now;
                    }
                    return Results.Ok();
                }
            });

            api.MapPost("/postSegnaComeLetta", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadRequest(ctx.Request, "DatiLettura");
                if (r == null) return BadBody("DatiLettura");
                lock (s.Sync)
                {
                    var p = s.LinkedProfile(Acc(ctx), r.IdUtente);
                    if (p == null) return Forbidden();
                    var n = p.Notifiche.FirstOrDefault(x => x.Id == r.Id);
                    if (n == null) return Results.NotFound("Notifica non trovata");
                    n.Letta = true;
                    return Results.Ok();
                }
            });

            api.MapPost("/postCreatePagamento", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadRequest(ctx.Request, "PaymentData");
                if (r == null) return BadBody("PaymentData");
                lock (s.Sync)
                {
                    var p = s.LinkedProfile(Acc(ctx), r.IdUtente);
                    if (p == null) return Forbidden();
                    var bill = p.Bollette.FirstOrDefault(b => b.CodiceBolletta == r.CodiceBolletta && (string.IsNullOrEmpty(r.Ocr) || b.Ocr == r.Ocr));
                    if (bill == null) return Results.NotFound("Bolletta non trovata");
                    if (string.IsNullOrWhiteSpace(r.IdPagamento)) return Results.BadRequest("Id pagamento mancante");
                    if (bill.IdStatoPagamento == 1 || !bill.IsPagabile) return Results.Conflict("Bolletta non pagabile");
                    if (bill.IsInPagamento) return Results.Conflict("Bolletta già in pagamento");
                    bill.IdPagamento = r.IdPagamento;
                    bill.IsInPagamento = true;
                    return Results.Ok();
                }
            });

            api.MapPost("/saveAccountInfo", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadRequest(ctx.Request, "ProfileCredentials");
                if (r == null) return BadBody("ProfileCredentials");
                lock (s.Sync)
                {
                    var a = Acc(ctx);
                    if (r.IdUtente != a.IdUtente) return Forbidden();
                    if (string.IsNullOrWhiteSpace(r.Email)) return Results.BadRequest("Email mancante");
                    a.Telefono = r.Telefono;
                    a.Cellulare = r.Cellulare;
                    a.Email = r.Email.Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(r.Password)) a.Password = r.Password;
                    return Results.Ok();
                }
            });

            api.MapPost("/addUtente", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadContainer(ctx.Request, "DatiAggiuntaUtente");
                if (r == null) return BadBody("DatiAggiuntaUtente");
                string Field(string name) => (r[name] is JsonValue v ? v.ToString() : "").Trim();
                var cf = Field("codiceFiscale");
                var piva = Field("partitaIva");
                lock (s.Sync)
                {
                    var a = Acc(ctx);
                    var p = long.TryParse(Field("idUtente"), out var id) ? s.Profiles.FirstOrDefault(x => x.IdUtente == id) : null;
                    if (p == null) return Results.Text("Codice cliente non trovato");
                    if (a.Profili.Contains(p.IdUtente)) return Results.Text("Il profilo è già associato al tuo account");
                    var match = (cf.Length > 0 && string.Equals(cf, p.CodiceFiscale, StringComparison.OrdinalIgnoreCase))
                             || (piva.Length > 0 && string.Equals(piva, p.PartitaIva, StringComparison.OrdinalIgnoreCase));
                    if (!match) return Results.Text("Codice fiscale o partita IVA non corrispondono al codice cliente");
                    a.Profili.Add(p.IdUtente);
                    return Results.Ok();
                }
            });

            api.MapPost("/postInfoReclami", async (HttpContext ctx, Store s) =>
            {
                var r = await ReadRequest(ctx.Request, "InfoReclami");
                if (r == null) return BadBody("InfoReclami");
                lock (s.Sync)
                {
                    var p = s.LinkedProfile(Acc(ctx), r.IdUtente);
                    if (p == null) return Forbidden();
                    Contract? c = null;
                    if (r.IdContratto is int idc && idc > 0 && (c = ById(p, idc)) == null) return Results.NotFound("Contratto non trovato");
                    var L = s.Lookups;
                    string tipologia, tipo, message;
                    if (L.TipologiaRichiesta.FirstOrDefault(x => x.Key == r.IdTipologiaRichiesta) is { } t)
                    {
                        var sub = t.TipoPratica.FirstOrDefault(x => x.Key == r.IdTipoPratica);
                        if (sub == null) return Results.BadRequest("Tipo pratica non valido");
                        if (string.IsNullOrWhiteSpace(r.Messaggio)) return Results.BadRequest("Messaggio mancante");
                        (tipologia, tipo, message) = (t.Value, sub.Value, $"{r.Messaggio}\n(Risposta a: {r.Email})");
                    }
                    else if (L.AttivaSepa.Concat(L.OtherSepa).FirstOrDefault(x => x.Key == r.IdTipologiaRichiesta) is { } sepa)
                        (tipologia, tipo, message) = (sepa.Value, s.Lookup(L.TipoPratica, 13),
                            $"{sepa.Value}: IBAN {r.Iban}, intestatario {r.Intestatario}, banca {r.Banca}, CF/P.IVA {r.Cfpiva}. Email {r.Email}.");
                    else if (L.StopCarta.Concat(L.OtherStopCarta).FirstOrDefault(x => x.Key == r.IdTipologiaRichiesta) is { } stop)
                        (tipologia, tipo, message) = (stop.Value, s.Lookup(L.TipoPratica, 14),
                            $"{stop.Value}: intestatario {r.Intestatario}, invio bollette all'indirizzo email {r.Email}.");
                    else return Results.BadRequest("Tipologia richiesta non valida");
                    AddPratica(s, p, r.IdTipologiaRichiesta, tipologia, tipo, tipo, message, c);
                    return Results.Ok();
                }
            });

            api.MapPost("/postRateizzazione", async (HttpContext ctx, Store s) =>
                ServiceRequest(ctx, await ReadRequest(ctx.Request, "DatiRateizzazione"), "DatiRateizzazione", 7,
                    (p, r) => p.Bollette.FirstOrDefault(b => b.CodiceBolletta == r.CodiceBolletta) is { } b
                        ? p.Contratti.FirstOrDefault(c => c.CodiceContratto == b.NumeroContratto) : null,
                    (p, r, c) => p.Bollette.FirstOrDefault(b => b.CodiceBolletta == r.CodiceBolletta && b.Rateizzabile) is { } b
                        ? $"Richiesta di rateizzazione della bolletta n. {b.NumeroFattura} ({b.CodiceBolletta}) di € {b.TotaleDaPagare.ToString("0.00", CultureInfo.GetCultureInfo("it-IT"))}. {b.DescrizioneRateizzazione}"
                        : Results.Conflict("La bolletta non è rateizzabile")));

            api.MapPost("/saveVariazionePotenza", async (HttpContext ctx, Store s) =>
                ServiceRequest(ctx, await ReadRequest(ctx.Request, "DatiVariazionePotenza"), "DatiVariazionePotenza", 8,
                    (p, r) => ByCode(p, r.CodiceContratto),
                    (p, r, c) => $"Variazione di potenza del contratto {c.CodiceContratto}: da {c.PotenzaImp} kW a {r.PotenzaRichiesta} kW, fase {r.Fase}. {Contatti(r)}"));

            api.MapPost("/saveDichiarazioneResidenza", async (HttpContext ctx, Store s) =>
                ServiceRequest(ctx, await ReadRequest(ctx.Request, "DatiVariazioneResidenza"), "DatiVariazioneResidenza", 9,
                    (p, r) => ByCode(p, r.CodiceContratto),
                    (p, r, c) => $"Dichiarazione di residenza per il contratto {c.CodiceContratto}: {r.Indirizzo} {r.Civico}, {r.Comune} (attuale: {c.Residenza}). {Contatti(r)}"));

            api.MapPost("/saveDisdetta", async (HttpContext ctx, Store s) =>
                ServiceRequest(ctx, await ReadRequest(ctx.Request, "DatiDisdetta"), "DatiDisdetta", 10,
                    (p, r) => ByCode(p, r.CodiceContratto),
                    (p, r, c) => $"Disdetta del contratto {c.CodiceContratto} dal {r.DataDisdetta?.Date:dd/MM/yyyy}. Recapito per la fattura di chiusura: {r.Nominativo}, {r.Indirizzo} {r.Civico}, {r.Cap} {r.Localita} ({r.Comune}). {Contatti(r)}"));

            api.MapPost("/postConfermaAdesione", async (HttpContext ctx, Store s) =>
                ServiceRequest(ctx, await ReadRequest(ctx.Request, "DatiOffertaPost"), "DatiOffertaPost", 11,
                    (p, r) => ById(p, r.IdContratto),
                    (p, r, c) =>
                    {
                        var o = s.Offerte.TryGetValue(r.IdTipoFornitura, out var list) ? list.FirstOrDefault(x => x.IdOfferta == r.OffertaId) : null;
                        var titolarita = s.Lookups.TipoTitolarita.FirstOrDefault(x => x.Key == r.IdTipoTitolarita);
                        if (o == null) return Results.NotFound("Offerta non trovata");
                        if (titolarita == null) return Results.BadRequest("Tipo di titolarità non valido");
                        return $"Adesione all'offerta {o.NomeOfferta} (id {o.IdOfferta}) per il contratto {c.CodiceContratto}, titolarità: {titolarita.Value}. " +
                               $"Documento d'identità: fronte {(string.IsNullOrEmpty(r.DocIdentitaFronte) ? "non allegato" : "allegato")}, retro {(string.IsNullOrEmpty(r.DocIdentitaRetro) ? "non allegato" : "allegato")}.";
                    }));

            api.MapPost("/writeRichiestaDettaglioBolletta", async (HttpContext ctx, Store s) =>
                ServiceRequest(ctx, await ReadRequest(ctx.Request, "RichiestaDettaglio"), "RichiestaDettaglio", 12,
                    (p, r) => ById(p, r.IdContratto),
                    (p, r, c) => $"Richiesta del dettaglio bolletta per il contratto {c.CodiceContratto} ({c.ViaIntestatario})."));
        }

        static void MapGateway(WebApplication app)
        {
            // Any non-empty Authorization header passes here, and its value is never checked,
            // whereas the gateway checks the credentials it carries.
            static bool Authorized(HttpRequest r) => !string.IsNullOrWhiteSpace(r.Headers.Authorization.ToString());

            app.MapPost("/clicpay/services/v1/payment", async (HttpContext ctx, Store s) =>
            {
                if (!Authorized(ctx.Request)) return Results.Unauthorized();
                JsonObject? body;
                try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
                catch (JsonException) { body = null; }
                if (body == null) return Results.BadRequest("JSON body expected");
                string? F(string name) => body[name] is JsonValue v && v.TryGetValue<string>(out var str) ? str : null;
                if (!decimal.TryParse(F("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                    return Results.BadRequest("Invalid amount");
                if (string.IsNullOrWhiteSpace(F("smartphone")) && string.IsNullOrWhiteSpace(F("email")))
                    return Results.BadRequest("smartphone or email required");
                var now = DateTimeOffset.Now;
                var id = Guid.NewGuid().ToString("N")[..24];
                var link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/clicpay/pay/{id}";
                var toDate = DateTimeOffset.TryParse(F("to_date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var td) ? td : now.AddDays(1);
                lock (s.Sync)
                    s.Payments.Add(new GatewayPayment { Id = id, Request = body, PaymentLink = link, CreatedAt = now.DateTime });
                return Json(new
                {
                    status = "OK",
                    code = 200,
                    item = new Dictionary<string, object?>
                    {
                        ["paymentType"] = F("payment_type"), ["currency"] = F("currency"), ["language"] = F("language"),
                        ["free"] = false, ["isAmountFree"] = false, ["state"] = "PENDING",
                        ["operationType"] = F("operation_type"), ["transactionType"] = F("transaction_type"),
                        ["isPaymentOpen"] = true, ["isDonation"] = false, ["isImportMassively"] = false,
                        ["isNotificationRequired"] = true, ["isFastCheckout"] = false, ["isQueryString"] = false, ["isNotified"] = false,
                        ["_id"] = id, ["fromDate"] = now, ["shopId"] = "stub-shop",
                        ["name"] = F("name"), ["smartphone"] = F("smartphone"), ["email"] = F("email"), ["customer"] = F("customer"),
                        ["description"] = F("description"), ["amount"] = amount.ToString("0.00", CultureInfo.InvariantCulture), ["toDate"] = toDate,
                        ["notifyUrl"] = F("notify_url"), ["errorUrl"] = F("error_url"), ["merchant"] = "stub-merchant",
                        ["template"] = F("template"), ["terminal"] = F("terminal"),
                        ["createdAt"] = now, ["updatedAt"] = now, ["v"] = 0, ["paymentLink"] = link,
                    },
                });
            });

            app.MapPut("/clicpay/services/v1/payment/send/{id}", (HttpContext ctx, Store s, ILogger<Store> log, string id) =>
            {
                if (!Authorized(ctx.Request)) return Results.Unauthorized();
                lock (s.Sync)
                {
                    var pay = s.Payments.FirstOrDefault(x => x.Id == id);
                    if (pay == null) return Results.NotFound();
                    string? F(string name) => pay.Request[name] is JsonValue v && v.TryGetValue<string>(out var str) ? str : null;
                    var sms = F("operation_type") == "SMS" && !string.IsNullOrWhiteSpace(F("smartphone"));
                    pay.SentTo = sms ? F("smartphone") : F("email");
                    pay.SentAt = DateTime.Now;
                    // No SMS or email leaves this stub: the recipient and time are only recorded
                    // and logged, whereas the gateway delivers the link.
                    log.LogInformation("Payment link {Link} of payment {Id} sent by {Channel} to {To}", pay.PaymentLink, id, sms ? "SMS" : "email", pay.SentTo);
                    return Results.Ok();
                }
            });
        }
    }
}
