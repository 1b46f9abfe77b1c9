using System;
using System.Net.Http;
using Newtonsoft.Json;
using ValbeRia.Rest;

namespace GalsavanData.Vidal
{
    /// <summary>
    /// JSON over HTTP for the product's remote clients (data service, account, order, newsletter, ad
    /// and update servers), through RestClientBase so the REST debug window sees every call. Calls are
    /// synchronous, as the callers run them on their own threads; every failure raises a RestException
    /// (status 0 when no answer came).
    /// </summary>
    internal sealed class JsonHttp : RestClientBase
    {
        public JsonHttp(string baseUrl, string token = null) : base(ValidUrl(baseUrl), TimeSpan.FromSeconds(30))
        {
            if (!string.IsNullOrEmpty(token))
            {
                SetBearerToken(token);
            }
        }

        /// <summary>Takes the address unchecked, for the data service, which keeps a missing one and fails per call.</summary>
        public JsonHttp(string baseUrl, TimeSpan timeout) : base(baseUrl, timeout)
        {
        }

        private static string ValidUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("Die Server-Adresse fehlt.", nameof(baseUrl));
            }
            return new Uri(baseUrl.TrimEnd('/') + "/").OriginalString;
        }

        /// <summary>Sends the request (the body, if any, as JSON) and returns the answer's body.</summary>
        public string Send(HttpMethod method, string path, object body = null, TimeSpan? timeout = null)
            => SendAsync(method, path, body == null ? null : JsonConvert.SerializeObject(body), timeout).GetAwaiter().GetResult();

        public T Send<T>(HttpMethod method, string path, object body = null, TimeSpan? timeout = null)
            => JsonConvert.DeserializeObject<T>(Send(method, path, body, timeout));

        public T Get<T>(string path) => Send<T>(HttpMethod.Get, path);

        public byte[] GetBytes(string path)
            => SendAsync(HttpMethod.Get, path, null, content => content.ReadAsByteArrayAsync()).GetAwaiter().GetResult();

        /// <summary>True when the server took the request; false when it answered with an error or could not be reached.</summary>
        public bool TrySend(HttpMethod method, string path, object body)
        {
            try
            {
                Send(method, path, body);
                return true;
            }
            catch (RestException)
            {
                return false;
            }
        }
    }
}
