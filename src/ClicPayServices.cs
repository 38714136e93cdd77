/*
 * Builds a payment request from customer and bill details, posts it as camel-cased JSON to the
 * remote payment service and returns the id of the payment it creates. A second call asks the
 * service to send that payment by id, so it should follow the create call and use the id that call
 * returned. CreatePaymentRequestAsync fills a PaymentRequest and hands it to GenericPostAsync,
 * which reads the reply into PaymentResponse and Item. SendPaymentRequestAsync goes through
 * GenericPutAsync. Both helpers share one static HttpClient from GetHttpClient, which resets its
 * Accept and Authorization headers from ApiToken on each call.
 */
using System;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LanneRex
{
    /// <summary>
    /// Body of the create call. With the camelCase resolver only the first letter is lowered, so
    /// Payment_type is sent as payment_type and the underscores stay. The expression-bodied members
    /// have getters only, so Json.NET serializes them even though callers cannot set them.
    /// </summary>
    public class PaymentRequest
    {
        public string Name { get; set; }
        public string Payment_type => "SINGLE";
        public string Smartphone { get; set; }
        public string Email { get; set; }
        public string Customer => "YOUR_CUSTOMER_ID";
        public string Description { get; set; }
        public string Amount { get; set; }
        public string Currency => "EUR";
        public string Transaction_type => "PURCHASE";
        /// <summary>
        /// Evaluated when the object is serialized: the day after the current local time, in
        /// year-month-day form.
        /// </summary>
        public string To_date => DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
        public string Operation_type { get; set; }
        public string Template { get; set; }
        public string Terminal => "YOUR_TERMINAL_ID";
        public string Language => "IT";
        public string Notify_url => "http://www.energy-provider.example/";
        public string Error_url => "http://www.energy-provider.example/";
        /// <summary>
        /// The caller replaces this list with three entries in a fixed order: bill code, customer
        /// id, then the OCR value.
        /// </summary>
        public IList<string> Informations { get; set; } = new List<string>();
    }

    /// <summary>
    /// Reply of the create call. It is read with the same camelCase resolver, and Json.NET falls
    /// back to case-insensitive name matching.
    /// </summary>
    public class PaymentResponse
    {
        public string Status { get; set; }
        public long Code { get; set; }
        public Item Item { get; set; }
    }

    public class Item
    {
        public string PaymentType { get; set; }
        public string Currency { get; set; }
        public string Language { get; set; }
        public bool Free { get; set; }
        public bool IsAmountFree { get; set; }
        public string State { get; set; }
        public string OperationType { get; set; }
        public string TransactionType { get; set; }
        public bool IsPaymentOpen { get; set; }
        public bool IsDonation { get; set; }
        public bool IsImportMassively { get; set; }
        public bool IsNotificationRequired { get; set; }
        public bool IsFastCheckout { get; set; }
        public bool IsQueryString { get; set; }
        public bool IsNotified { get; set; }
        /// <summary>
        /// A JSON key _id fills this, because the resolver leaves a leading underscore as it is.
        /// Its value is what CreatePaymentRequestAsync returns.
        /// </summary>
        public string _Id { get; set; }
        public DateTimeOffset FromDate { get; set; }
        public string ShopId { get; set; }
        public string Name { get; set; }
        public string Smartphone { get; set; }
        public string Email { get; set; }
        public string Customer { get; set; }
        public string Description { get; set; }
        public string Amount { get; set; }
        public DateTimeOffset ToDate { get; set; }
        public string NotifyUrl { get; set; }
        public string ErrorUrl { get; set; }
        public string Merchant { get; set; }
        public string Template { get; set; }
        public string Terminal { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public long V { get; set; }
        public Uri PaymentLink { get; set; }
    }

    public static class ClicPayServices
    {
        /// <summary>
        /// Read once, when the class is first used. The paths appended later begin with a slash, so
        /// the base URL should not end with one.
        /// </summary>
        public static readonly string WSBaseUrl = Environment.GetEnvironmentVariable("LANNEREX_PAY_URL") ?? "https://clicpay.axepta.it";
        /// <summary>
        /// Public and mutable. GetHttpClient reads it on every request, so a new value applies from
        /// the next call on.
        /// </summary>
        public static string ApiToken = "YOUR_API_TOKEN";
        static HttpClient _httpClient;

        /// <summary>
        /// Creates the shared client lazily, then rewrites its default headers on every call. The
        /// Remove before the Add keeps a second Authorization value from building up, and the token
        /// is sent as is, with no scheme prefix.
        /// </summary>
        static HttpClient GetHttpClient()
        {
            if (_httpClient == null)
            {
                _httpClient = new HttpClient();
            }

            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Credenziali per il login
            _httpClient.DefaultRequestHeaders.Remove("Authorization");
            _httpClient.DefaultRequestHeaders.Add("Authorization", ApiToken);
            return _httpClient;
        }

        /// <summary>
        /// Serializes the request to camelCase JSON and posts it to WSBaseUrl plus methodName. A
        /// null request sends no body. On success the body is read into T; on any other status
        /// EnsureSuccessStatusCode throws an HttpRequestException.
        /// </summary>
        static async Task<T> GenericPostAsync<T, K>(string methodName, K request)
            where T : new()
            where K : class
        {
            HttpClient httpClient = GetHttpClient();
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            };
            var jsonString = request == null ? null : JsonConvert.SerializeObject(request, settings);
            var stringContent = jsonString == null ? null : new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
            var response = await httpClient
                .PostAsync(WSBaseUrl + methodName, stringContent)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });
            }
            response.EnsureSuccessStatusCode();
            return default(T);
        }

        /// <summary>
        /// The id is appended to the path unencoded, and the PUT carries no body. A 401 reply
        /// throws a bare Exception; other failures throw HttpRequestException.
        /// </summary>
        static async Task GenericPutAsync(string relativeUrl, string id)
        {
            HttpClient httpClient = GetHttpClient();
            var response = await httpClient
                .PutAsync(WSBaseUrl + relativeUrl + id, null)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
                return;

            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new Exception();

            response.EnsureSuccessStatusCode();
        }

        public static async Task<string> CreatePaymentRequestAsync(
            string fullName,
            string telephoneNumber,
            string email,
            string description,
            double amount,
            long idCliente,
            string codiceBolletta,
            string ocr)
        {
            // The +39 prefix is added unless the text already contains it anywhere. For example
            // "3331234567" becomes "+393331234567" and " +39333 " becomes "+39333". An empty or
            // null number leaves Smartphone null.
            string telefonoProcessato = null;
            if (!string.IsNullOrEmpty(telephoneNumber))
                telefonoProcessato = telephoneNumber.Contains("+39") ? telephoneNumber.Trim() : "+39" + telephoneNumber.Trim();

            var req = new PaymentRequest
            {
                Name = fullName,
                Operation_type = string.IsNullOrEmpty(telephoneNumber) ? "EMAIL" : "SMS",
                Template = "CLICPAY_EMAIL_LNG",
                Amount = amount.ToString("##0.00", new System.Globalization.CultureInfo("en-US")),
                Smartphone = telefonoProcessato,
                Email = email,
                Description = description,
                Informations = new List<string>
                {
                    codiceBolletta ,
                    idCliente.ToString(),
                    ocr
                }
            };

            var payReq = await GenericPostAsync<PaymentResponse, PaymentRequest>("/clicpay/services/v1/payment", req);
            // The returned id is the argument SendPaymentRequestAsync expects.
            return payReq.Item._Id;
        }

        public static async Task SendPaymentRequestAsync(string id)
        {
            // Requires an id returned by CreatePaymentRequestAsync.
            await GenericPutAsync("/clicpay/services/v1/payment/send/", id);
        }
    }
}
