using System;
using System.Drawing;

namespace Galsavan.Properties
{
    /// <summary>
    /// Texts, lists and HTML templates of the program. Lists are one entry a line; the
    /// lookups are CSV (code;short name;name).
    /// </summary>
    public static class TextResources
    {
        public static string ExternalWebSite => "Sie verlassen " + App.ProductName + " und öffnen eine externe Website. Für deren Inhalte ist allein ihr Betreiber verantwortlich.";

        /// <summary>
        /// Multi-word entries such as "von und zu" are one line and count as one entry.
        /// </summary>
        public static string PatientPrefixWords => "von\nvan\nde\nden\nder\nvom\nzu\nzum\nzur\nvon der\nvan der\nvon und zu";

        public static string PatientNameSuffixes => "Jr.\nSen.\nII\nIII";

        public static string Professions => "[{\"Id\":1,\"Name\":\"Arzt/Ärztin\",\"Disciplines\":[{\"Id\":1,\"Name\":\"Allgemeinmedizin\"},{\"Id\":2,\"Name\":\"Innere Medizin\"},{\"Id\":3,\"Name\":\"Kinder- und Jugendmedizin\"}]},"
            + "{\"Id\":2,\"Name\":\"Zahnarzt/Zahnärztin\",\"Disciplines\":[]},{\"Id\":3,\"Name\":\"Psychotherapeut/in\",\"Disciplines\":[]}]";

        public static string CountryCodes => "D;Deutschland\nA;Österreich\nCH;Schweiz\nNL;Niederlande\nF;Frankreich";

        /// <summary>
        /// Every line must keep its three ';'-separated fields: code, short name, name.
        /// </summary>
        public static string MedPlanPharmForm => "TABL;Tbl;Tabletten\nKAPS;Kps;Kapseln\nTROP;Trp;Tropfen\nSAFT;Saft;Saft\nSALB;Slb;Salbe\nAMPU;Amp;Ampullen";

        /// <summary>
        /// The codes here are single characters, unlike the four-letter codes of MedPlanPharmForm.
        /// </summary>
        public static string MedPlanDosageQuantities => "1;St;Stück\np;Hub;Hub\nm;ml;Milliliter\nk;g;Gramm";

        public static string MedPlanReferences => "Bei Bedarf\nNach dem Essen\nVor dem Essen\nZur Nacht";

        /// <summary>
        /// These codes are numeric, but the line layout is the same three-field CSV.
        /// </summary>
        public static string MedPlanHeaders => "411;Bedarf;Bedarfsmedikation\n412;Dauer;Dauermedikation\n413;i.m.;Intramuskuläre Anwendung\n414;Besondere;Besondere Anwendung";

        public static string PrimarySystemProducts => "Anderes Praxisverwaltungssystem";

        /// <summary>
        /// Both change logs share one template. {BODY} and {HEADERCOLOR} have to be replaced as
        /// plain text. string.Format would fail on the literal CSS braces.
        /// </summary>
        public static string ChangeLog => HtmlTemplate;

        public static string HouseListChangeLog => HtmlTemplate;

        /// <summary>
        /// This has the same layout as HtmlTemplate plus a {BANNER} image source, so the same
        /// plain-text replacement rule applies.
        /// </summary>
        public static string ProductInformation => "<html><head><meta charset=\"utf-8\"><style>h1{color:{HEADERCOLOR}}</style></head><body><img src=\"{BANNER}\"/>{BODY}</body></html>";

        private const string HtmlTemplate = "<html><head><meta charset=\"utf-8\"><style>h1{color:{HEADERCOLOR}}</style></head><body>{BODY}</body></html>";
    }

    public static class ImageResources
    {
        public static Bitmap AboutBanner => new Bitmap(1, 1);
    }

    /// <summary>
    /// The encrypted activators are not part of this build: these are blank placeholders, so
    /// the emergency, ValdaZa and palliative activations stay locked.
    /// </summary>
    public static class FileResources
    {
        public static byte[] EmergencyActivator => Array.Empty<byte>();

        public static byte[] ValdaZaActivator => Array.Empty<byte>();

        public static byte[] PalliativeActivator => Array.Empty<byte>();
    }
}
