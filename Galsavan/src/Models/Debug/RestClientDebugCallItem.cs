/*
 * A plain record of one REST call, with settable properties and no logic of its own.
 */
using System;

namespace Galsavan.Models.Debug
{
    public sealed class RestClientDebugCallItem
    {
        public TimeSpan TimeStamp { get; set; }

        public String Client { get; set; }

        /// <summary>
        /// Text, not a number, so callers format it before setting.
        /// </summary>
        public String ExecutionTimeMs { get; set; }

        public String BaseUrl { get; set; }

        public String UrlPath { get; set; }

        public String Method { get; set; }

        public Uri FullUri { get; set; }

        public String RequestBody { get; set; }
    }
}
