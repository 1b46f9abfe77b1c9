using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValbeRia.Logging;
using ValbeRia.Rest;
using ValbeRia.Fhir.Entities.Base;
using R4 = ValbeRia.Fhir.Entities.R4;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace ValbeRia.Fhir
{
    /// <summary>
    /// Exchanges bundles with the practice system (PVS) over its FHIR REST interface: the PVS
    /// leaves a bundle with patient and context data (PvsGalsavan), the program answers with its
    /// own bundle (GalsavanPvs). The FHIR version travels in the media type
    /// (application/fhir+json; fhirVersion=4.0 or 3.0).
    /// </summary>
    public class FhirClient
    {
        /// <summary>
        /// Sent as Accept on every request. With a fhirVersion parameter appended it also becomes
        /// the Content-Type of posted bundles.
        /// </summary>
        private const string FhirJson = "application/fhir+json";

        /// <summary>
        /// One client per FhirClient with a 60 s timeout. A timeout arrives as
        /// TaskCanceledException, which every public method catches.
        /// </summary>
        private readonly HttpClient _HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public FhirClient(FhirConnectionData connectionData)
        {
            ConnectionData = connectionData ?? throw new ArgumentNullException(nameof(connectionData));
        }

        public FhirConnectionData ConnectionData { get; }

        public bool IsDigaMode { get; set; }

        public bool IsEmergency { get; set; }

        public bool IsPalliative { get; set; }

        public bool IsValdaza { get; set; }

        /// <summary>
        /// Reads the PVS bundle with the given id; null when it cannot be read.
        /// </summary>
        public FhirOperationResult GetBundleFromServer(string bundleId)
        {
            try
            {
                // bundleId must not be null, because the escaping call throws before the try can
                // turn it into a result.
                using var response = Send(HttpMethod.Get, "Bundle/" + Uri.EscapeDataString(bundleId), null, null);
                var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.General, $"FHIR-Bundle {bundleId}: Status {(int)response.StatusCode}");
                    return null;
                }
                // The version comes from the media type parameter first and from the bundle's
                // profiles only when that is missing. Unparsable content throws a JsonException,
                // which the filter below catches.
                var isR4 = IsR4(response.Content.Headers.ContentType, content);
                // Data is typed as object, so callers must check IsR4 to know which bundle class
                // to cast to.
                object data = isR4 ? GalsavanBundle.FromJson<R4.GalsavanBundlePvsGalsavan>(content) : GalsavanBundle.FromJson<Stu3.GalsavanBundlePvsGalsavan>(content);
                return new FhirOperationResult
                {
                    IsR4 = isR4,
                    Data = data,
                    State = FhirOperationState.Ok
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is FormatException || ex is JsonException)
            {
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, ex);
                return null;
            }
        }

        /// <summary>
        /// Sends the program's answer bundle (R4 or STU3) to the PVS. Any failure (refusal or no
        /// connection) gives State InvalidApiUsage with the reason, which the callers show.
        /// </summary>
        public FhirOperationResult SaveBundleToServer(Stu3.GalsavanBundleGalsavanPvs stu3Bundle, R4.GalsavanBundleGalsavanPvs r4Bundle, bool isR4)
        {
            // Only the bundle that matches isR4 is looked at, so the other one may be null.
            GalsavanBundle bundle = isR4 ? r4Bundle : stu3Bundle;
            if (bundle == null)
            {
                return new FhirOperationResult { IsR4 = isR4, State = FhirOperationState.InvalidApiUsage, Message = "Es wurde kein Bundle zum Senden übergeben." };
            }
            try
            {
                var json = bundle.ToJson();
                // The version parameter follows isR4, because the media type is where the version
                // travels.
                using var response = Send(HttpMethod.Post, "Bundle", json, isR4 ? "4.0" : "3.0");
                var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return new FhirOperationResult { IsR4 = isR4, Data = bundle, State = FhirOperationState.Ok };
                }
                // The issue texts of an OperationOutcome are preferred. The bare status code is
                // only the fallback when the body has none.
                return new FhirOperationResult
                {
                    IsR4 = isR4,
                    State = FhirOperationState.InvalidApiUsage,
                    Message = OutcomeText(content) ?? $"Das Primärsystem hat das Bundle mit dem Status {(int)response.StatusCode} abgelehnt."
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException)
            {
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, ex);
                return new FhirOperationResult { IsR4 = isR4, State = FhirOperationState.InvalidApiUsage, Message = "Das Primärsystem ist nicht erreichbar: " + ex.Message };
            }
        }

        /// <summary>
        /// Deletes the PVS bundle; runs while the program closes or changes patient, so a failure
        /// is only logged.
        /// </summary>
        public bool DeleteBundleFromServer(string bundleId)
        {
            try
            {
                // True only for a success status. A refusal and an unreachable server both give
                // false.
                using var response = Send(HttpMethod.Delete, "Bundle/" + Uri.EscapeDataString(bundleId), null, null);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException)
            {
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, ex);
                return false;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the response arrives or the 60 s timeout ends. The
        /// caller disposes the response.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string path, string json, string fhirVersion)
        {
            var request = new HttpRequestMessage(method, new Uri(BaseUri(), path));
            request.Headers.Accept.ParseAdd(FhirJson);
            // Basic authentication is sent only when a user name is stored. A null password still
            // yields "user:", because concatenation treats null as empty.
            if (!string.IsNullOrEmpty(ConnectionData.Username))
            {
                var login = Convert.ToBase64String(Encoding.UTF8.GetBytes(ConnectionData.Username + ":" + ConnectionData.Password));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", login);
            }
            // The flags map to names in a fixed order. Example: IsDigaMode and IsPalliative give
            // "X-Client-Mode: diga,palliative"; with no flag set, no header is sent.
            var modes = new[] { (IsDigaMode, "diga"), (IsEmergency, "emergency"), (IsPalliative, "palliative"), (IsValdaza, "valdaza") }.Where(m => m.Item1).Select(m => m.Item2).ToArray();
            if (modes.Length > 0)
            {
                request.Headers.Add("X-Client-Mode", string.Join(",", modes));
            }
            // GET and DELETE pass no JSON, so they carry neither a body nor a Content-Type.
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8);
                // Replaces the text/plain type that StringContent sets by default.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse($"{FhirJson}; fhirVersion={fhirVersion}");
            }
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return _HttpClient.SendAsync(request).GetAwaiter().GetResult();
            }
            finally
            {
                // Runs in finally, so the call and its duration are logged even when the send
                // throws.
                RestClientBase.LogDebugCall(nameof(FhirClient), stopwatch, method.Method, BaseUri().OriginalString, request.RequestUri, json);
            }
        }

        /// <summary>
        /// The stored address; a TLS connection always goes over https.
        /// </summary>
        private Uri BaseUri()
        {
            var builder = new UriBuilder(ConnectionData.BaseUrl.TrimEnd('/') + "/");
            if (ConnectionData.IsTlsConnection && builder.Scheme == Uri.UriSchemeHttp)
            {
                builder.Scheme = Uri.UriSchemeHttps;
                builder.Port = builder.Uri.IsDefaultPort ? -1 : builder.Port;
            }
            return builder.Uri;
        }

        /// <summary>
        /// FHIR R4 is 4.x; STU3 (3.0) is the older version. Without a media type parameter the
        /// bundle's own meta.profile decides.
        /// </summary>
        private static bool IsR4(MediaTypeHeaderValue contentType, string content)
        {
            // Quotes around the value are trimmed, so fhirVersion="4.0" counts as R4 and 3.0
            // counts as STU3.
            var version = contentType?.Parameters.FirstOrDefault(p => p.Name.Equals("fhirVersion", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');
            if (!string.IsNullOrEmpty(version))
            {
                return version.StartsWith("4");
            }
            // Any profile naming STU3, in any letter case, means STU3. No profile at all counts as
            // R4.
            var profiles = JObject.Parse(content).SelectToken("meta.profile")?.Values<string>() ?? Enumerable.Empty<string>();
            return !profiles.Any(p => p.Contains("STU3", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The texts of an OperationOutcome's issues, one per line; null when there are none.
        /// </summary>
        private static string OutcomeText(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                var outcome = JObject.Parse(json);
                if ((string)outcome["resourceType"] != "OperationOutcome")
                {
                    return null;
                }
                // Per issue, diagnostics is taken before details.text. Issues with neither are
                // dropped.
                var texts = outcome["issue"]?.Select(i => (string)i["diagnostics"] ?? (string)i["details"]?["text"]).Where(t => !string.IsNullOrEmpty(t)).ToList();
                return texts == null || texts.Count == 0 ? null : string.Join(Environment.NewLine, texts);
            }
            catch (JsonException)
            {
                // A body that is not JSON, such as an HTML error page, ends here, and the caller
                // falls back to the status code.
                return null;
            }
        }
    }
}
