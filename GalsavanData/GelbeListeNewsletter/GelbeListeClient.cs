using System.Net.Http;
using GalsavanData.Vidal;

namespace GalsavanData.GelbeListeNewsletter
{
    /// <summary>
    /// Client of the newsletter server: subscribes or unsubscribes an account (by its account
    /// server Guid). The url is the server's users endpoint.
    /// </summary>
    public sealed class GelbeListeClient
    {
        private readonly JsonHttp _Http;

        public GelbeListeClient(string url, string token)
        {
            _Http = new JsonHttp(url, token);
        }

        /// <summary>True when the server took the order. The newsletter is optional, so a failure only gives false.</summary>
        public bool OrderNewsletter(string userGuid, bool subscribe)
        {
            if (string.IsNullOrEmpty(userGuid))
            {
                return false;
            }
            return _Http.TrySend(HttpMethod.Put, $"{userGuid}/newsletter", new { Subscribed = subscribe });
        }
    }
}
