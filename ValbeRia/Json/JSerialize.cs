using Newtonsoft.Json;

namespace ValbeRia.Json
{
    /// <summary>
    /// JSON serialization of entities and settings (Newtonsoft.Json).
    /// </summary>
    public static class JSerialize
    {
        /// <summary>
        /// Null properties are omitted on write, and RoundtripKind keeps a DateTime's kind or
        /// offset as it was.
        /// </summary>
        private static readonly JsonSerializerSettings _Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
        };

        /// <summary>
        /// An extension method on any object, compact unless formatted is true.
        /// </summary>
        public static string Serialize(this object value, bool formatted = false)
        {
            return JsonConvert.SerializeObject(value, formatted ? Formatting.Indented : Formatting.None, _Settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, _Settings);
        }
    }
}
