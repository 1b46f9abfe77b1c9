/*
 * Patient DMP codes, each carrying its German label in a Description attribute; None has an empty
 * label. Values 1 to 12 are single programmes and 30 to 58 are combinations of them. The
 * combination numbers run in sequence and are not built from the single values, so DM2KHK is 30
 * even though DM2 is 1 and KHK is 3. Code must therefore compare or convert whole values and
 * cannot test for parts or add them together.
 */
using System.ComponentModel;

namespace Galsavan
{
    public enum PatientDmp
    {
        [Description("")]
        None = 0,

        /// <summary>
        /// The single programmes run from 1 to 12 without gaps, and 13 to 29 are unused before the
        /// first combination.
        /// </summary>
        [Description("Diabetes mellitus Typ 2")]
        DM2 = 1,

        [Description("Brustkrebs")]
        BRK = 2,

        [Description("Koronare Herzkrankheit")]
        KHK = 3,

        [Description("Diabetes mellitus Typ 1")]
        DM1 = 4,

        [Description("Asthma bronchiale")]
        Asthma = 5,

        [Description("COPD")]
        COPD = 6,

        [Description("HI")]
        HI = 7,

        [Description("Depression")]
        Depression = 8,

        [Description("Rueckenschmerz")]
        Rueckenschmerz = 9,

        [Description("Rheuma")]
        Rheuma = 10,

        [Description("Osteoporose")]
        Osteoporose = 11,

        [Description("Adipositas")]
        Adipositas = 12,

        /// <summary>
        /// From here on, each member stands for several programmes at once. The enum has no [Flags]
        /// attribute, so a patient in both DM2 and KHK is this single value rather than DM2 | KHK.
        /// That OR would give 1 | 3 = 3, which collides with KHK.
        /// </summary>
        [Description("Diabetes Typ 2 und KHK")]
        DM2KHK = 30,

        [Description("Asthma und Diabetes Typ 2")]
        AsthmaDM2 = 31,

        [Description("COPD und Diabetes Typ 2")]
        COPDDM2 = 32,

        [Description("COPD und KHK")]
        COPDKHK = 33,

        [Description("COPD, Diabetes Typ 2 und KHK")]
        COPDDM2KHK = 34,

        [Description("Asthma und KHK")]
        AsthmaKHK = 35,

        [Description("Asthma, Diabetes Typ 2 und KHK")]
        AsthmaDM2KHK = 36,

        [Description("Brustkrebs und Diabetes Typ 2")]
        BRKDM2 = 37,

        [Description("Diabetes Typ 1 und KHK")]
        DM1KHK = 38,

        [Description("Asthma und Diabetes Typ 1")]
        AsthmaDM1 = 39,

        [Description("Asthma und Brustkrebs")]
        AsthmaBRK = 40,

        [Description("Brustkrebs und KHK")]
        BRKKHK = 41,

        [Description("Brustkrebs und COPD")]
        BRKCOPD = 42,

        [Description("COPD und Diabetes Typ 1")]
        COPDDM1 = 43,

        [Description("Brustkrebs, Diabetes Typ 2 und KHK")]
        BRKDM2KHK = 44,

        [Description("Asthma, Brustkrebs und Diabetes Typ 2")]
        AsthmaBRKDM2 = 45,

        [Description("Brustkrebs und Diabetes Typ 1")]
        BRKDM1 = 46,

        [Description("COPD, Diabetes Typ 1 und KHK")]
        COPDDM1KHK = 47,

        [Description("Brustkrebs, COPD und Diabetes Typ 2")]
        BRKCOPDDM2 = 48,

        [Description("Asthma, Diabetes Typ 1 und KHK")]
        AsthmaDM1KHK = 49,

        [Description("Asthma, Brustkrebs und KHK")]
        AsthmaBRKKHK = 50,

        [Description("Brustkrebs, COPD und KHK")]
        BRKCOPDKHK = 51,

        [Description("Brustkrebs, COPD, Diabetes Typ 2 und KHK")]
        BRKCOPDDM2KHK = 52,

        [Description("Asthma, Brustkrebs, Diabetes Typ 2 und KHK")]
        AsthmaBRKDM2KHK = 53,

        [Description("Brustkrebs, Diabetes Typ 1 und KHK")]
        BRKDM1KHK = 54,

        [Description("Asthma, Brustkrebs und Diabetes Typ 1")]
        AsthmaBRKDM1 = 55,

        [Description("Asthma, Brustkrebs, Diabetes Typ 1 und KHK")]
        AsthmaBRKDM1KHK = 56,

        [Description("Brustkrebs, COPD und Diabetes Typ 1")]
        BRKCOPDDM1 = 57,

        /// <summary>
        /// This is the highest defined value, 58; even a four-programme combination such as this
        /// occupies one number.
        /// </summary>
        [Description("Brustkrebs, COPD, Diabetes Typ 1 und KHK")]
        BRKCOPDDM1KHK = 58,
    }
}
