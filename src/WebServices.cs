/*
 * Declares request and response shapes that carry user, contract, complaint, payment and lookup
 * data as JSON through Newtonsoft. The classes hold data only and have no behaviour of their own.
 * SendDisdettaRequest, SendVariazionePotenzaRequest and SendVariazioneResidenzaRequest extend
 * RichiestaContrattoGenerica, so each carries the shared user, contract, contact and document
 * fields plus its own. Classes declared without an access modifier are internal and usable only
 * inside this assembly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;

namespace LanneRex
{
    public class DatiAggiuntaUtente
    {
        public string CodiceFiscale { get; set; }
        public string PartitaIva { get; set; }
        public string IdUtente { get; set; }
    }

    /// <summary>
    /// Has no properties, so it serializes to an empty JSON object. It suits calls that still need
    /// a typed body.
    /// </summary>
    public class EmptyRequest
    {
    }

    public class InfoReclamiRequest
    {
        public int IdTipologiaRichiesta { get; set; }
        public int IdTipoPratica { get; set; }
        public string Email { get; set; }
        public string Messaggio { get; set; }
        public long IdUtente { get; set; }
        /// <summary>
        /// Nullable, so the request can be sent without a contract. Under default settings an unset
        /// value serializes as JSON null.
        /// </summary>
        public int? IdContratto { get; set; }

        public string Intestatario { get; set; }
        public string Cfpiva { get; set; }
        public string Banca { get; set; }
        public string Iban { get; set; }
    }

    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    class RateizzazioneRequest
    {
        public long IdUtente { get; set; }
        public string CodiceBolletta { get; set; }
    }

    class SendAdesioneOffertaRequest
    {
        public long IdUtente { get; set; }
        public int IdContratto { get; set; }
        public int OffertaId { get; set; }
        public int IdTipoTitolarita { get; set; }
        public string DocIdentitaFronte { get; set; }
        public string DocIdentitaRetro { get; set; }
        /// <summary>
        /// The setter is internal, so only this assembly can assign it. Serialization still reads
        /// it through the public getter.
        /// </summary>
        public int IdTipoFornitura { get; internal set; }
    }

    class SendAutoletturaRequest
    {
        public long IdUtente { get; set; }
        public string CodiceContratto { get; set; }
        public int ValoreContatore { get; set; }
        /// <summary>
        /// The internal setter limits assignment to this assembly, while serialization still reads
        /// the public getter.
        /// </summary>
        public int ValoreConvertitore { get; internal set; }
    }

    /// <summary>
    /// Abstract, so only the derived request types are created. Their own fields are written
    /// alongside these shared ones in a single flat JSON object.
    /// </summary>
    public abstract class RichiestaContrattoGenerica
    {
        public long IdUtente { get; set; }
        public string CodiceContratto { get; set; }
        public string Telefono { get; set; }
        public string Cellulare { get; set; }
        public string Email { get; set; }
        public bool Fascia1 { get; set; }
        public bool Fascia2 { get; set; }
        public bool Fascia3 { get; set; }
        public string DocumentoFronte { get; set; }
        public string DocumentoRetro { get; set; }
    }

    public class SendDisdettaRequest : RichiestaContrattoGenerica
    {
        public DateTime DataDisdetta { get; set; }
        public string Nominativo { get; set; }
        public string Comune { get; set; }
        public string Localita { get; set; }
        public string Indirizzo { get; set; }
        public string Civico { get; set; }
        public string Cap { get; set; }
    }

    public class SendVariazionePotenzaRequest : RichiestaContrattoGenerica
    {
        public string PotenzaRichiesta { get; set; }
        public string Fase { get; set; }
    }

    public class SendVariazioneResidenzaRequest : RichiestaContrattoGenerica
    {
        public string Comune { get; set; }
        public string Indirizzo { get; set; }
        public string Civico { get; set; }
    }

    class SendPagamentoRequest
    {
        public long IdUtente { get; set; }
        public string CodiceBolletta { get; set; }
        public string IdPagamento { get; set; }
        /// <summary>
        /// The internal setter limits assignment to this assembly; serialization still reads it.
        /// </summary>
        public string Ocr { get; internal set; }
    }

    class SendRichiestaBollettaRequest
    {
        public long IdUtente { get; set; }
        public int IdContratto { get; set; }
    }

    class SetAlertAsReadRequest
    {
        public long IdUtente { get; set; }
        public int Id { get; set; }
    }

    public class LoginResponse
    {
        /// <summary>
        /// Nullable, so a reply without a token deserializes to null rather than an empty Guid.
        /// </summary>
        public Guid? Token { get; set; }
        public string UserId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Each list starts empty, so a key absent from the JSON leaves an empty list rather than null.
    /// A key present with a JSON null value sets that list to null.
    /// </summary>
    public class LookupsResponse
    {
        public IList<GenericLookup> StatoFattura { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> StatoContratto { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> DescrizioneFornitura { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> TipoPratica { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> StatoPratica { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> StatoPagamento { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> TipoFornitura { get; set; } = new List<GenericLookup>();

        public IList<TipologiaRichiestaLookup> TipologiaRichiesta { get; set; } = new List<TipologiaRichiestaLookup>();

        public IList<GenericLookup> AttivaSepa { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> OtherSepa { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> StopCarta { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> OtherStopCarta { get; set; } = new List<GenericLookup>();

        public IList<GenericLookup> TipoTitolarita { get; set; } = new List<GenericLookup>();
    }
}
