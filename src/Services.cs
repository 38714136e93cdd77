/*
 * Static client for the portal web service. Each call forms its URL by appending a method name and
 * any query string to WSBaseUrl, and sends it through one shared HttpClient. When a token is
 * given, that client's Accept and token headers are replaced. LoginAsync stores the returned token
 * in ApiToken, and later calls send it, so login has to come first. Request objects are written as
 * camel-case JSON, usually wrapped in a named container object, and JSON replies are read back
 * with the same settings. Non-success statuses throw: a bare Exception for the 401 cases handled,
 * and HttpRequestException from EnsureSuccessStatusCode for the rest.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Xamarin.Forms;

namespace LanneRex
{
    public static class Services
    {
        /// <summary>
        /// Read once, when the type is initialised, from an environment variable, with a built-in
        /// default if it is unset. Method names are appended directly with no separator added, so
        /// the value must end with a slash.
        /// </summary>
        public static readonly string WSBaseUrl = Environment.GetEnvironmentVariable("LANNEREX_WS_URL") ?? "https://web.energy-portal.example/o/v2/portal-webservice-web/portalservice/";

        /// <summary>
        /// Created on first use and then reused for every request. Default headers set on it stay
        /// in effect for all later requests made through it.
        /// </summary>
        private static HttpClient _httpClient;

        public static string ApiToken { get; set; }

        #region helpers

        static HttpClient GetHttpClient(string token, string mimeType = "application/json")
        {
            if (_httpClient == null)
            {
                _httpClient = new HttpClient();
            }

            // With no token the headers are left untouched, so the Accept type and token from the
            // previous call still apply. Remove runs before Add because Add would otherwise append
            // a second value to the token header.
            if (!string.IsNullOrEmpty(token))
            {
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(mimeType));
                _httpClient.DefaultRequestHeaders.Remove("token");
                _httpClient.DefaultRequestHeaders.Add("token", token);
            }
            return _httpClient;
        }

        static async Task GenericPostAsync<K>(string methodName, K request, string optionalContainerName = null, string token = null) where K : class
        {
            var httpClient = GetHttpClient(token, "application/json");
            // The camel-case resolver writes a property such as IdUtente as idUtente.
            var jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            var requestJson = request == null ? null : JsonConvert.SerializeObject(request, jsonSettings);
            if (requestJson != null && optionalContainerName != null)
            {
                // Wraps the body under the container key, which keeps its casing as given. For
                // example, container "DatiRateizzazione" and body {"idUtente":5} produce
                // {"DatiRateizzazione":{"idUtente":5}}.
                requestJson = "{\"" + optionalContainerName + "\":" + requestJson + "}";
            }
            // A null request sends no body at all, which is how logout is sent.
            var content = requestJson == null ? null : new StringContent(requestJson, Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(WSBaseUrl + methodName, content).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return;
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(token))
            {
                // A 401 throws here only when a token was sent. A 401 without a token falls
                // through to EnsureSuccessStatusCode, which throws HttpRequestException.
                throw new Exception();
            }
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Builds the request the same way as the void overload. On success it reads the body and
        /// deserialises it into T with camel-case names; a body of JSON null yields default(T).
        /// </summary>
        static async Task<T> GenericPostAsync<T, K>(string methodName, K request, string optionalContainerName = null, string token = null) where K : class
        {
            var httpClient = GetHttpClient(token, "application/json");
            var jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            var requestJson = request == null ? null : JsonConvert.SerializeObject(request, jsonSettings);
            if (requestJson != null && optionalContainerName != null)
            {
                requestJson = "{\"" + optionalContainerName + "\":" + requestJson + "}";
            }
            var content = requestJson == null ? null : new StringContent(requestJson, Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(WSBaseUrl + methodName, content).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var responseStream = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(responseStream, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(token))
            {
                throw new Exception();
            }
            response.EnsureSuccessStatusCode();
            return default;
        }

        /// <summary>
        /// GET version with no body. Any 401 throws here whether or not a token was given. A null
        /// deserialised result is passed back, and the public getters turn it into an exception.
        /// </summary>
        static async Task<T> GenericGetAsync<T>(string relativeUrl, string token = null)
            where T : new()
        {
            var httpClient = GetHttpClient(token, "application/json");
            var response = await httpClient.GetAsync(WSBaseUrl + relativeUrl).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var responseStream = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(responseStream, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new Exception();
            }
            response.EnsureSuccessStatusCode();
            return default;
        }
        #endregion

        public static async Task<Guid?> LoginAsync(string username, string password)
        {
            // No token is passed, so headers set by earlier calls are left as they are. The
            // credentials go in a Credentials container, and the username is lower-cased with
            // invariant culture, so "User.Name" is sent as "user.name".
            var response = await GenericPostAsync<LoginResponse, LoginRequest>(
                "login",
                new LoginRequest { Username = username.ToLowerInvariant(), Password = password },
                optionalContainerName: "Credentials");

            // A token in the reply means success; it is stored as a string for all later calls.
            // Without one, ApiToken is cleared and the server's message is raised as a
            // LoginException.
            if (response.Token.HasValue)
            {
                ApiToken = response.Token.ToString();
                return response.Token;
            }

            ApiToken = null;
            throw new LoginException(response.Message);
        }

        public static async Task LogoutAsync()
        {
            // Sends no body; the request carries only the token header. ApiToken itself is not
            // cleared here.
            await GenericPostAsync<EmptyRequest>("logout", null, token: ApiToken);
        }

        public static async Task<IList<Utente>> GetUtenzeAsync()
        {
            // Like most getters below, this turns a null deserialised body into an exception
            // instead of returning it.
            var response = await GenericGetAsync<List<Utente>>("getListaUtenze", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        /// <summary>
        /// The requested power is sent as a string with a dot as decimal separator, whatever the
        /// device's culture. For example, 3.5 becomes "3.5".
        /// </summary>
        public static async Task SendVariaPotenzaAsync(long idUtente, string codiceContratto, double potenzaRichiesta, string fase,
                                            string telefono, string cellulare, string email,
                                            bool ottoDodici, bool dodiciQuattordici, bool quattordiciDiciotto,
                                            string documentoIdentitaFronte, string documentoIdentitaRetro)
        {
            // The three booleans map, in order, to Fascia1, Fascia2 and Fascia3.
            var request = new SendVariazionePotenzaRequest
            {
                IdUtente = idUtente,
                CodiceContratto = codiceContratto,
                PotenzaRichiesta = potenzaRichiesta.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Fase = fase,
                Telefono = telefono,
                Cellulare = cellulare,
                Email = email,
                Fascia1 = ottoDodici,
                Fascia2 = dodiciQuattordici,
                Fascia3 = quattordiciDiciotto,
                DocumentoFronte = documentoIdentitaFronte,
                DocumentoRetro = documentoIdentitaRetro,
            };

            // No result type is given, so type inference picks the void GenericPostAsync<K>
            // overload.
            await GenericPostAsync("saveVariazionePotenza", request, "DatiVariazionePotenza", ApiToken);
        }

        public static async Task<Utente> GetProfiloAsync(long idUtente)
        {
            // Numeric ids are formatted straight into the query; for example, idUtente 42 gives
            // getProfileInfo?idUtente=42 after WSBaseUrl.
            var response = await GenericGetAsync<Utente>($"getProfileInfo?idUtente={idUtente}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task SendCambioResidenzaAsync(long idUtente, string codiceContratto, string comune, string indirizzo, string civico,
                                               string telefono, string cellulare, string email,
                                               bool ottoDodici, bool dodiciQuattordici, bool quattordiciDiciotto,
                                               string documentoIdentitaFronte, string documentoIdentitaRetro)
        {
            // Same shape as the power-change request: the contact fields, the three time-band
            // flags and both identity document strings, with the address in place of the power.
            var request = new SendVariazioneResidenzaRequest
            {
                IdUtente = idUtente,
                CodiceContratto = codiceContratto,
                Comune = comune,
                Indirizzo = indirizzo,
                Civico = civico,
                Telefono = telefono,
                Cellulare = cellulare,
                Email = email,
                Fascia1 = ottoDodici,
                Fascia2 = dodiciQuattordici,
                Fascia3 = quattordiciDiciotto,
                DocumentoFronte = documentoIdentitaFronte,
                DocumentoRetro = documentoIdentitaRetro,
            };

            await GenericPostAsync("saveDichiarazioneResidenza", request, "DatiVariazioneResidenza", ApiToken);
        }

        public static async Task SendDisdettaContrattoAsync(long idUtente, string codiceContratto, DateTime dataDisdetta, string nominativo,
                                               string comune, string localita, string indirizzo, string civico, string cap,
                                               string telefono, string cellulare, string email,
                                               bool ottoDodici, bool dodiciQuattordici, bool quattordiciDiciotto,
                                               string documentoIdentitaFronte, string documentoIdentitaRetro)
        {
            // DataDisdetta is a DateTime, so Json.NET writes it in its default ISO 8601 date
            // format.
            var request = new SendDisdettaRequest
            {
                IdUtente = idUtente,
                CodiceContratto = codiceContratto,
                Nominativo = nominativo,
                Comune = comune,
                Localita = localita,
                Indirizzo = indirizzo,
                Civico = civico,
                Cap = cap,
                DataDisdetta = dataDisdetta,
                Telefono = telefono,
                Cellulare = cellulare,
                Email = email,
                Fascia1 = ottoDodici,
                Fascia2 = dodiciQuattordici,
                Fascia3 = quattordiciDiciotto,
                DocumentoFronte = documentoIdentitaFronte,
                DocumentoRetro = documentoIdentitaRetro,
            };

            await GenericPostAsync("saveDisdetta", request, "DatiDisdetta", ApiToken);
        }

        public static async Task SendRateizzazioneAsync(long idUtente, string codiceBolletta)
        {
            var request = new RateizzazioneRequest
            {
                IdUtente = idUtente,
                CodiceBolletta = codiceBolletta
            };

            // Only the user id and bill code are sent, inside the DatiRateizzazione container.
            await GenericPostAsync("postRateizzazione", request, "DatiRateizzazione", ApiToken);
        }

        public static async Task<Utente> GetProfiloPrincipaleAsync()
        {
            // No query string; the request carries only the token header.
            var response = await GenericGetAsync<Utente>("getAccountInfo", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task SaveProfiloPrincipaleAsync(long idUtente, string codiceFiscale, string telefono, string cellulare, string email, string password)
        {
            // Reuses the Utente model as the request body, with only these six properties filled
            // in.
            var request = new Utente
            {
                IdUtente = idUtente,
                Password = password,
                CodiceFiscale = codiceFiscale,
                Telefono = telefono,
                Cellulare = cellulare,
                Email = email
            };

            await GenericPostAsync("saveAccountInfo", request, "ProfileCredentials", ApiToken);
        }

        public static async Task<string> AddUtenteAsync(string codiceFiscale, string partitaIva, string codiceCliente)
        {
            // The customer code is sent in the request's IdUtente field.
            var request = new DatiAggiuntaUtente
            {
                CodiceFiscale = codiceFiscale,
                PartitaIva = partitaIva,
                IdUtente = codiceCliente
            };

            // Follows the same steps as GenericPostAsync, using the DatiAggiuntaUtente container,
            // but returns the reply body as a raw string without deserialising it.
            var httpClient = GetHttpClient(ApiToken, "application/json");
            var jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            var requestJson = JsonConvert.SerializeObject(request, jsonSettings);
            requestJson = "{\"DatiAggiuntaUtente\":" + requestJson + "}";
            var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(WSBaseUrl + "addUtente", content).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(ApiToken))
            {
                // A 401 throws only while a token is held; any other failure throws from
                // EnsureSuccessStatusCode.
                throw new Exception();
            }
            response.EnsureSuccessStatusCode();
            return null;
        }

        public static async Task<LookupsResponse> GetLookupsAsync()
        {
            var response = await GenericGetAsync<LookupsResponse>("getLookUp", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<IList<Bolletta>> GetBolletteAsync(long idUtente, string indirizzo, string fornitura, string stato, string anno)
        {
            var response = await GenericGetAsync<List<Bolletta>>($"getListaBollette?idUtente={idUtente}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<Bolletta> GetBollettaAsync(long idUtente, string CodiceBolletta, string ocr)
        {
            // The bill code and OCR value go into the query as given, with no URL encoding, so
            // they must already be safe to place in a URL.
            var response = await GenericGetAsync<Bolletta>($"getDettaglioBolletta?idUtente={idUtente}&codiceBolletta={CodiceBolletta}&ocr={ocr}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<IList<SuperContratto>> GetContrattiAsync(long idUtente, string indirizzo, string fornitura, string stato, string anno)
        {
            var response = await GenericGetAsync<List<SuperContratto>>($"getListaContratti?idUtente={idUtente}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<SuperContratto> GetContrattoAsync(long idUtente, int idContratto)
        {
            var response = await GenericGetAsync<SuperContratto>($"getDettaglioContratti?idUtente={idUtente}&idContratto={idContratto}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<IList<Pratica>> GetPraticheAsync(long idUtente, string indirizzo, string fornitura, string stato, string anno)
        {
            var response = await GenericGetAsync<List<Pratica>>($"getListaPratiche?idUtente={idUtente}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<IList<Notifica>> GetNotificheAsync(long idUtente)
        {
            // The list arrives wrapped in a ListaNotificheResponse; only its ListaNotifiche is
            // returned, and that can itself be null.
            var response = await GenericGetAsync<ListaNotificheResponse>($"getListaNotifiche?idUtente={idUtente}", ApiToken);
            if (response != null)
            {
                return response.ListaNotifiche;
            }
            throw new Exception("errore");
        }

        public static async Task SendReclamoInfoAsync(long idUtente, string email, int tipologiaRichiesta, int tipoPratica, string messaggio,
            string iban = null, string intestatario = null, string banca = null, string cfpiva = null, int? idContratto = null)
        {

            // With no contract given, IdContratto falls back to -1; for example, a call with
            // idContratto null sends -1. The banking fields stay null unless they are passed.
            var request = new InfoReclamiRequest
            {
                IdUtente = idUtente,
                Email = email,
                IdContratto = idContratto ?? -1,
                Messaggio = messaggio,
                IdTipologiaRichiesta = tipologiaRichiesta,
                IdTipoPratica = tipoPratica,
                Iban = iban,
                Banca = banca,
                Intestatario = intestatario,
                Cfpiva = cfpiva,
            };
            await GenericPostAsync("postInfoReclami", request, "InfoReclami", ApiToken);
        }

        public static async Task SendPagamentoAsync(long idUtente, string codiceBolletta, string idPagamento, string ocr)
        {
            var request = new SendPagamentoRequest
            {
                IdUtente = idUtente,
                CodiceBolletta = codiceBolletta,
                IdPagamento = idPagamento,
                Ocr = ocr,
            };

            // The payment id and OCR code travel in the PaymentData body here, not in the query as
            // in GetBollettaAsync.
            await GenericPostAsync("postCreatePagamento", request, "PaymentData", ApiToken);
        }

        public static async Task SendRichiestaBollettaAsync(long idUtente, int idContratto)
        {
            var request = new SendRichiestaBollettaRequest
            {
                IdUtente = idUtente,
                IdContratto = idContratto
            };
            // The RichiestaDettaglio container holds only the user and contract ids.
            await GenericPostAsync("writeRichiestaDettaglioBolletta", request, "RichiestaDettaglio", ApiToken);
        }

        public static async Task SendAutoletturaAsync(long idUtente, string codiceContratto, int valoreContatore, int valoreConvertitore)
        {
            // The meter and converter readings are whole numbers. The contract is identified by
            // its code here, whereas some other calls use the numeric idContratto.
            var request = new SendAutoletturaRequest
            {
                IdUtente = idUtente,
                CodiceContratto = codiceContratto,
                ValoreContatore = valoreContatore,
                ValoreConvertitore = valoreConvertitore,
            };

            await GenericPostAsync("postSaveAutolettura", request, "AutoletturaData", ApiToken);
        }

        public static async Task SendAdesioneOffertaAsync(long idUtente, int idContratto, int idOfferta, int idTipoFornitura, string documentoIdentitaFronte,
            string documentoIdentitaRetro, int idTipoTitolarita)
        {
            // The offer id goes into OffertaId, and the documents use this request type's
            // DocIdentita field names.
            var request = new SendAdesioneOffertaRequest
            {
                IdUtente = idUtente,
                IdContratto = idContratto,
                OffertaId = idOfferta,
                IdTipoFornitura = idTipoFornitura,
                DocIdentitaFronte = documentoIdentitaFronte,
                DocIdentitaRetro = documentoIdentitaRetro,
                IdTipoTitolarita = idTipoTitolarita,
            };

            await GenericPostAsync("postConfermaAdesione", request, "DatiOffertaPost", ApiToken);
        }

        public static async Task SetAlertAsRead(long idUtente, int idAlert)
        {
            // The alert id is sent in the request's Id field.
            var request = new SetAlertAsReadRequest
            {
                IdUtente = idUtente,
                Id = idAlert
            };

            await GenericPostAsync("postSegnaComeLetta", request, "DatiLettura", ApiToken);
        }

        public static async Task<IList<Autolettura>> GetAutolettureAsync(long idUtente, string codiceContratto)
        {
            // codiceContratto goes into the query as given, with no URL encoding.
            var response = await GenericGetAsync<List<Autolettura>>($"getListaAutoletture?idUtente={idUtente}&codiceContratto={codiceContratto}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<IList<OffertaContratto>> GetOfferteAsync(int idTipoFornitura)
        {
            // Takes only the supply type; no user id is sent.
            var response = await GenericGetAsync<List<OffertaContratto>>($"getListaOfferte?idTipoFornitura={idTipoFornitura}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        public static async Task<OffertaContratto> GetOffertaAsync(long idUtente, int idContratto, int idTipoFornitura, int idOfferta)
        {
            var response = await GenericGetAsync<OffertaContratto>($"getDettaglioOfferta?idUtente={idUtente}&idContratto={idContratto}&idTipoFornitura={idTipoFornitura}&idOfferta={idOfferta}", ApiToken);
            if (response != null)
            {
                return response;
            }
            throw new Exception("errore");
        }

        /// <summary>
        /// Returns the raw PDF bytes, asked for as application/octet-stream.
        /// </summary>
        public static async Task<byte[]> GetPdfAsync(string fileId)
        {
            // Sets Accept to application/octet-stream on the shared client. The next call that
            // carries a token sets it back to application/json.
            var httpClient = GetHttpClient(ApiToken, "application/octet-stream");
            var response = await httpClient.GetAsync(WSBaseUrl + $"getPdf?id={fileId}").ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsByteArrayAsync();
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // As in GenericGetAsync, any 401 throws whether or not a token is held.
                throw new Exception();
            }
            response.EnsureSuccessStatusCode();
            return null;
        }

        public static async Task<byte[]> GetOffertaPdfAsync(string fileId)
        {
            // Same flow as GetPdfAsync, sent to the getPdfOfferte method, and it changes the
            // shared Accept header in the same way.
            var httpClient = GetHttpClient(ApiToken, "application/octet-stream");
            var response = await httpClient.GetAsync(WSBaseUrl + $"getPdfOfferte?id={fileId}").ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsByteArrayAsync();
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new Exception();
            }
            response.EnsureSuccessStatusCode();
            return null;
        }
    }
}
