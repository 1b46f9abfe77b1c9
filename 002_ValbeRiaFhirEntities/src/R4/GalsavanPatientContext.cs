using Newtonsoft.Json;

namespace ValbeRia.Fhir.Entities.R4
{
    /// <summary>
    /// The PVS bundle as the patient's context: the accident data the composition presets.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GalsavanPatientContext : GalsavanBundlePvsGalsavan
    {
        public GalsavanAccidentType? CompositionIsAccident => GalsavanComposition?.Accident;

        public string CompositionAccidentDate => GalsavanComposition?.AccidentDate;

        public string CompositionAccidentPlace => GalsavanComposition?.AccidentPlace;
    }
}
