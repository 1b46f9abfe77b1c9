using ValbeRia.Fhir.Entities.Base;

namespace ValbeRia.Fhir.Entities.Helper
{
    /// <summary>
    /// An ICD-10 code with its text.
    /// </summary>
    public class GalsavanIcd10 : GalsavanEntity
    {
        public string Code { get; set; }

        public string Text { get; set; }
    }
}
