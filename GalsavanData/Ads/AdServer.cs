using System.Collections.Generic;
using System.Linq;
using System.Net;
using GalsavanData.Vidal;
using ValbeRia.Entities;
using ValbeRia.Rest;

namespace GalsavanData.Ads
{
    /// <summary>The places in the program where a banner is shown.</summary>
    public enum AdZone
    {
        Bottom1,
        Bottom2,
        Bottom3,
        Bottom4,
        Bottom1Hwg,
        Bottom2Hwg,
        Bottom3Hwg,
        Bottom4Hwg,
        Bottom1Palliative,
        Bottom2Palliative,
        Bottom3Palliative,
        Bottom4Palliative,
        Product,
        ProductHwg,
        ProductPalliative,
    }

    /// <summary>A banner: its HTML as the ad server delivers it.</summary>
    public class AdBanner : Entity
    {
        /// <summary>An empty page, shown while a banner loads.</summary>
        public const string BlankString = "<html><body></body></html>";

        private string _Value;

        public AdBanner(string value)
        {
            _Value = value;
        }

        public string Value { get => _Value; set => Set(ref _Value, value); }
    }

    /// <summary>Client of the ad server.</summary>
    public static class AdServer
    {
        private static JsonHttp _Http;
        private static string _ServerUrl;

        /// <summary>Address of the ad server.</summary>
        public static string ServerUrl
        {
            get => _ServerUrl;
            set { _ServerUrl = value; _Http = null; }
        }

        /// <summary>
        /// The banner for a zone, chosen by the server with the given keywords (ATC, ICD, PZN ...);
        /// null when the server has none for it.
        /// </summary>
        public static AdBanner GetBanner(AdZone zone, Dictionary<string, string> keywords = null)
        {
            _Http ??= new JsonHttp(ServerUrl);
            string query = string.Join("&", new[] { "zone=" + zone }.Concat((keywords ?? new Dictionary<string, string>())
                .Where(keyword => !string.IsNullOrEmpty(keyword.Value))
                .Select(keyword => WebUtility.UrlEncode(keyword.Key) + "=" + WebUtility.UrlEncode(keyword.Value))));
            try
            {
                BannerAnswer answer = _Http.Get<BannerAnswer>("banner?" + query);
                return answer == null ? null : new AdBanner(answer.Value);
            }
            catch (RestException ex) when (ex.ResponseStatusCode == (int)HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        private sealed class BannerAnswer
        {
            public string Value { get; set; }
        }
    }
}
