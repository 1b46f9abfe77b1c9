using System;

namespace ValbeRia.Rest
{
    /// <summary>
    /// A REST call answered with an error status; carries the status code and the response body.
    /// </summary>
    public class RestException : Exception
    {
        public RestException(string method, Uri uri, int responseStatusCode, string responseContent, Exception innerException = null)
            : base($"{method} {uri} antwortete mit Status {responseStatusCode}.", innerException)
        {
            ResponseStatusCode = responseStatusCode;
            ResponseContent = responseContent ?? "";
        }

        /// <summary>
        /// HTTP status code; 0 when no answer came (connection failed or timed out).
        /// </summary>
        public int ResponseStatusCode { get; }

        public string ResponseContent { get; }
    }
}
