using System;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalsavanData.Vidal
{
    /// <summary>
    /// JSON over HTTP for the product's remote clients (account, order, newsletter, ad and update servers).
    /// Calls are synchronous, as the callers run them on their own threads.
    /// </summary>
    internal sealed class JsonHttp
    {
        private readonly HttpClient _Client;

        public JsonHttp(string baseUrl, string token = null)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("Server URL missing.", nameof(baseUrl));
            }
            _Client = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            if (!string.IsNullOrEmpty(token))
            {
                _Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        /// <summary>Sends the request; the body (if any) goes as JSON. Connection failures raise HttpRequestException.</summary>
        public HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path.TrimStart('/'));
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return _Client.Send(request);
        }

        public static T Read<T>(HttpResponseMessage response)
        {
            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Reads the answer of a call that must succeed; any other status raises HttpRequestException.</summary>
        public T Get<T>(string path)
        {
            using var response = Send(HttpMethod.Get, path);
            response.EnsureSuccessStatusCode();
            return Read<T>(response);
        }

        /// <summary>True when the server took the request; false when it answered with an error or could not be reached.</summary>
        public bool TryPost(string path, object body)
        {
            try
            {
                using var response = Send(HttpMethod.Post, path, body);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }

    }
}
