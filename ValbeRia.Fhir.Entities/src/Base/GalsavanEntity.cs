using ValbeRia.Entities;

namespace ValbeRia.Fhir.Entities.Base
{
    /// <summary>
    /// Base of all FHIR entities (resources and data types) with the URLs they share.
    /// </summary>
    public abstract class GalsavanEntity : Entity
    {
        public const string SystemUrlQuantity = "http://unitsofmeasure.org";

        public const string ExtensionUrlAccidentFlag = "https://fhir.kbv.de/StructureDefinition/KBV_EX_FOR_Accident";
    }
}
