using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValbeRia.Fhir.Entities.Base
{
    /// <summary>
    /// A FHIR bundle: its resources are written as entry[].resource and read back into the typed
    /// lists of the derived bundle by their resourceType.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class GalsavanBundle : GalsavanResource
    {
        public override string ResourceType => "Bundle";

        [JsonProperty("type")]
        public string BundleType { get; set; } = "collection";

        [JsonProperty("timestamp")]
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// The resources of the bundle in the order they are written.
        /// </summary>
        protected abstract IEnumerable<GalsavanResource> GetResources();

        /// <summary>
        /// Takes a resource read from the bundle; the type comes from ResourceClass.
        /// </summary>
        protected abstract void AddResource(GalsavanResource resource);

        /// <summary>
        /// Entity class for a resourceType of the bundle; null for resources the bundle does not keep.
        /// </summary>
        protected abstract Type ResourceClass(string resourceType, string profile);

        /// <summary>
        /// The resources as FHIR entries; any serializer that writes the bundle writes them too.
        /// </summary>
        [JsonProperty("entry")]
        private JArray Entries => new JArray(GetResources().Where(r => r != null).Select(r =>
        {
            JObject resource = JObject.FromObject(r, FhirJson.Serializer);
            if (r.Profile != null)
            {
                resource.Property("resourceType").AddAfterSelf(new JProperty("meta", new JObject(new JProperty("profile", new JArray(r.Profile)))));
            }
            return new JObject(new JProperty("resource", resource));
        }));

        public string ToJson(bool formatted = false)
        {
            return JObject.FromObject(this, FhirJson.Serializer).ToString(formatted ? Formatting.Indented : Formatting.None);
        }

        /// <summary>
        /// Reads a bundle from FHIR JSON; throws FormatException when the text is no bundle.
        /// </summary>
        public static T FromJson<T>(string json) where T : GalsavanBundle, new()
        {
            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (JsonReaderException ex)
            {
                throw new FormatException("Das FHIR-Bundle ist kein gültiges JSON.", ex);
            }
            if ((string)root["resourceType"] != "Bundle")
            {
                throw new FormatException($"Erwartet wurde ein FHIR-Bundle, erhalten: '{root["resourceType"]}'.");
            }
            T bundle = new T();
            JToken entries = root["entry"];
            root.Remove("entry");
            FhirJson.Serializer.Populate(root.CreateReader(), bundle);
            foreach (JObject resource in (entries as JArray ?? new JArray()).Select(e => e["resource"]).OfType<JObject>())
            {
                Type type = bundle.ResourceClass((string)resource["resourceType"], (string)resource.SelectToken("meta.profile[0]"));
                if (type != null)
                {
                    bundle.AddResource((GalsavanResource)resource.ToObject(type, FhirJson.Serializer));
                }
            }
            return bundle;
        }
    }
}
