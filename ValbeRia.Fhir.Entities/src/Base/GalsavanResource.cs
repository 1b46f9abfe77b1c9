using Newtonsoft.Json;

namespace ValbeRia.Fhir.Entities.Base
{
    /// <summary>
    /// A FHIR resource: written as an object with "resourceType" and "id".
    /// </summary>
    public abstract class GalsavanResource : GalsavanEntity
    {
        [JsonProperty("resourceType", Order = -3)]
        public abstract string ResourceType { get; }

        /// <summary>
        /// Logical id of the resource, which the other resources of the bundle refer to.
        /// </summary>
        [JsonProperty("id", Order = -2)]
        public string Identifier { get; set; }

        /// <summary>
        /// Profile URL written to meta.profile; tells apart resources of one resourceType.
        /// </summary>
        [JsonIgnore]
        public virtual string Profile => null;

        [JsonIgnore]
        public virtual bool IsEmpty => false;
    }
}
