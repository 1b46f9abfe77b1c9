using System.ComponentModel;

namespace ValbeRia.Fhir.Entities
{
    /// <summary>
    /// Values are fixed integers, so stored or transmitted numbers keep their meaning only while
    /// existing assignments stay unchanged.
    /// </summary>
    public enum GalsavanCoverageCostUnitType
    {
        /// <summary>
        /// None is zero, the default for unset fields, and carries an empty label.
        /// </summary>
        [Description("")]
        None = 0,
        [Description("gesetzliche Krankenversicherung")]
        GKV = 1,
        [Description("private Krankenversicherung")]
        PKV = 2,
        [Description("Berufsgenossenschaft")]
        BG = 3,
        [Description("Selbstzahler")]
        SEL = 4,
        [Description("Sozialamt")]
        SOZ = 5,
        [Description("sonstige Versicherungsart")]
        SON = 6
    }
}
