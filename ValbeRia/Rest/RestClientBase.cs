using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Json;
using ValbeRia.Logging;

namespace ValbeRia.Rest
{
    /// <summary>
    /// Base of the REST clients: JSON over HTTP against a base URL. Error answers raise a
    /// RestException; while EnableDebugLogging is on, each call is passed to DebugLoggingCall.
    /// </summary>
    public abstract class RestClientBase : IDisposable
    {
        /// <summary>
        /// Called after every request with client name, time in ms, method, base URL, full URI and request body.
        /// </summary>
        public static Action<string, string, string, string, Uri, string> DebugLoggingCall { get; set; }

        public static bool EnableDebugLogging { get; set; }

        private readonly HttpClient _HttpClient;

        protected RestClientBase(string baseUrl, TimeSpan? timeout = null, HttpMessageHandler handler = null)
        {
            BaseUrl = baseUrl?.TrimEnd('/') + "/";
            _HttpClient = handler == null ? new HttpClient() : new HttpClient(handler);
            _HttpClient.Timeout = timeout ?? TimeSpan.FromSeconds(100);
            _HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public string BaseUrl { get; }

        /// <summary>The client's name in the debug log; the class name unless given.</summary>
        public string Name { get; init; }

        public TimeSpan Timeout
        {
            get => _HttpClient.Timeout;
            set => _HttpClient.Timeout = value;
        }

        protected HttpRequestHeaders Headers => _HttpClient.DefaultRequestHeaders;

        protected void SetBasicAuthentication(string username, string password)
        {
            string value = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            Headers.Authorization = new AuthenticationHeaderValue("Basic", value);
        }

        protected void SetBearerToken(string token)
        {
            Headers.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, string path, object body)
        {
            string content = await SendAsync(method, path, body).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(content) ? default : JSerialize.Deserialize<T>(content);
        }

        /// <summary>
        /// Sends the request (body as JSON, a string body as it is) and returns the response body;
        /// a timeout given here overrides Timeout for this call.
        /// </summary>
        protected Task<string> SendAsync(HttpMethod method, string path, object body, TimeSpan? timeout = null)
            => SendAsync(method, path, body, content => content.ReadAsStringAsync(), timeout);

        /// <summary>
        /// As SendAsync, reading a successful response with read (e.g. as bytes).
        /// </summary>
        protected async Task<T> SendAsync<T>(HttpMethod method, string path, object body, Func<HttpContent, Task<T>> read, TimeSpan? timeout = null)
        {
            Uri uri = new Uri(new Uri(BaseUrl), path ?? "");
            string requestBody = body == null ? null : body as string ?? JSerialize.Serialize(body);
            using HttpRequestMessage request = new HttpRequestMessage(method, uri);
            if (requestBody != null)
            {
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                using CancellationTokenSource cancellation = new CancellationTokenSource(timeout ?? Timeout);
                using HttpResponseMessage response = await _HttpClient.SendAsync(request, cancellation.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.Client, LogEntryType.General, $"{GetType().Name}: {method} {uri} -> {(int)response.StatusCode}");
                    throw new RestException(method.Method, uri, (int)response.StatusCode, content);
                }
                return await read(response.Content).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                throw new RestException(method.Method, uri, 0, ex.Message, ex);
            }
            finally
            {
                LogDebugCall(Name ?? GetType().Name, stopwatch, method.Method, BaseUrl, uri, requestBody);
            }
        }

        /// <summary>Passes a call to DebugLoggingCall while EnableDebugLogging is on; also for clients not built on this class.</summary>
        public static void LogDebugCall(string client, Stopwatch stopwatch, string method, string baseUrl, Uri uri, string requestBody)
        {
            if (EnableDebugLogging)
            {
                DebugLoggingCall?.Invoke(client, stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture), method, baseUrl, uri, requestBody);
            }
        }

        public void Dispose()
        {
            _HttpClient.Dispose();
        }
    }
}
