/*
 * Patient ASV codes, each with its German label in a Description attribute. The values are fixed
 * numbers, not flags: each combination with SubstitutePrescription (10) is its base value plus 10,
 * so Asv 1 gives 11 and Tss 7 gives 17.
 */
using System.ComponentModel;

namespace Galsavan
{
    public enum PatientAsv
    {
        [Description("")]
        None = 0,

        [Description("ASV")]
        Asv = 1,

        [Description("Entlassmanagement")]
        DischargeManagement = 4,

        [Description("TSS")]
        Tss = 7,

        [Description("Ersatzverordnung")]
        SubstitutePrescription = 10,

        [Description("ASV mit Ersatzverordnung")]
        AsvSubstitutePrescription = 11,

        [Description("Entlassmanagement mit Ersatzverordnung")]
        DischargeManagementSubstitutePrescription = 14,

        [Description("TSS mit Ersatzverordnung")]
        TssSubstitutePrescription = 17,
    }
}
