/*
 * Patient BPG codes, each with its German label in a Description attribute. The numbers have gaps
 * (0, 4, then 6 to 9), so every member must keep its explicit value.
 */
using System.ComponentModel;

namespace Galsavan
{
    public enum PatientBpg
    {
        [Description("")]
        None = 0,

        [Description("BSHG (Bundessozialhilfegesetz)")]
        Bshg = 4,

        [Description("SER")]
        Ser = 6,

        [Description("SVA-Kennzeichnung (nach Aufwand)")]
        Sva = 7,

        [Description("SVA-Kennzeichnung (pauschal)")]
        SvaFlatrate = 8,

        [Description("Asyl")]
        Asylum = 9,
    }
}
