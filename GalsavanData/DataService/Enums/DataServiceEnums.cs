using System.ComponentModel;

namespace GalsavanData.DataService.Enums
{
    public enum GalsavanDispensingType
    {
        [Description("Freiverkäuflich")]
        None = 0,
        [Description("Apothekenpflichtig")]
        Yes = 1,
        [Description("Verschreibungspflichtig")]
        Prescription = 2,
        [Description("Betäubungsmittel")]
        BTM = 3,
        /// <summary>
        /// Dispensable shares the value 3 with BTM, so it is another name and not a fifth state.
        /// Which of the two names ToString gives for 3 is not fixed, and only BTM carries a
        /// Description.
        /// </summary>
        Dispensable = BTM
    }

    public enum GalsavanPackageNormSize
    {
        [Description("Keine Angabe")]
        Undefined = 0,
        [Description("N1")]
        N1 = 1,
        [Description("N2")]
        N2 = 2,
        [Description("N3")]
        N3 = 3,
        [Description("N4")]
        N4 = 4,
        /// <summary>
        /// N0 has the value 5, after N4, so comparing sizes by number does not follow the order of
        /// the labels N0 to N4.
        /// </summary>
        [Description("Nicht therapiegerecht")]
        N0 = 5,
        [Description("Klinikpackung")]
        Kp = 6,
        [Description("Krankenhauspackung")]
        Kh = 7,
        [Description("Onlineprodukt")]
        ECommerceProduct = 8
    }

    public enum GalsavanMoleculeType
    {
        [Description("Keine Angabe")]
        None = 0,
        [Description("Wirkstoff")]
        ActiveComponent = 1,
        /// <summary>
        /// These four are other names for the value 1. Which name ToString returns for 1 is not
        /// fixed, and only ActiveComponent carries the Description, so a description looked up
        /// through the returned name can come back empty.
        /// </summary>
        ActiveIngredient = ActiveComponent,
        ActiveSubstance = ActiveComponent,
        MoleculeComponent = ActiveComponent,
        Active = ActiveComponent,
        [Description("Hilfsstoff")]
        InactiveComponent = 2,
        [Description("Biologisches Molekül")]
        BiologicalMolecule = 3,
        [Description("Pharmakologisch inaktiver Streckstoff")]
        PharmacologicallyInactiveExtenders = 4
    }

    /// <summary>
    /// The values rise with the severity in the descriptions, from 0 to 4, so comparisons by value
    /// rank the severities.
    /// </summary>
    public enum GalsavanInteractionSeverity
    {
        [Description("Keine Aussage möglich")]
        NoInfo = 0,
        [Description("Geringfügig")]
        Minor = 1,
        [Description("Mittelschwer")]
        Interaction = 2,
        [Description("Schwerwiegend")]
        Severe = 3,
        [Description("Kontraindiziert")]
        Contraindicated = 4
    }

    /// <summary>
    /// There is no member with value 0, so default(GalsavanDocumentType) is not one of the named
    /// values.
    /// </summary>
    public enum GalsavanDocumentType
    {
        [Description("Basisinformation")]
        ProductInformationBasic = 1,
        [Description("Fachinformation")]
        ProductInformationExtended = 2,
        [Description("Fachinformation (Original)")]
        ProductInformationExtendedOriginal = 3,
        [Description("Nutzenbewertung")]
        Benefit = 4
    }

    /// <summary>
    /// The values are not consecutive and not in declaration order (ThalidomideRisk is 10, listed
    /// before Register7 at 7). They are codes, not positions.
    /// </summary>
    public enum GalsavanAmrType
    {
        [Description("Keine Angabe")]
        None = 0,
        [Description("Anlage I (OTC-Ausnahmeliste)")]
        Amr1 = 1,
        [Description("Anlage III (Verordnungsausschluss)")]
        Amr3Exclusion = 3,
        [Description("Thalidomid-Risikomanagement")]
        ThalidomideRisk = 10,
        [Description("Register 7")]
        Register7 = 7,
        [Description("Register 12")]
        Register12 = 12,
        [Description("Register 101")]
        Register101 = 101
    }

    public enum GalsavanHaevgCategory
    {
        [Description("Keine Angabe")]
        None = 0,
        [Description("Blau")]
        Blue = 1,
        [Description("Gelb")]
        Yellow = 2,
        [Description("Orange")]
        Orange = 3,
        [Description("Rot")]
        Red = 4
    }

    public enum GalsavanRmStatusCode
    {
        [Description("Keine Alternative")]
        None = 0,
        [Description("Alternative verfügbar")]
        AlternateAvailable = 1,
        [Description("Dienst nicht erreichbar")]
        ServiceOffline = 2,
        [Description("Packung nicht freigegeben")]
        NotReleased = 3
    }

    public enum GalsavanRmPackageType
    {
        [Description("Keine Angabe")]
        None = 0,
        [Description("Ursprüngliche Packung")]
        Original = 1,
        [Description("Preisgünstigste Packung")]
        FromABPackageWithLowestPricePharmacySale = 2
    }

    public enum GalsavanMedPlanBlockEntryType
    {
        [Description("Keine Angabe")]
        None = 0,
        [Description("Medikament")]
        Single = 1,
        [Description("Rezeptur")]
        Range = 2,
        [Description("Freitext")]
        FreeText = 3,
        [Description("Katalog")]
        DrgCatalog = 4
    }

    public enum GalsavanMedPlanPatientGender
    {
        [Description("Keine Angabe")]
        None = 0,
        [Description("männlich")]
        Male = 1,
        [Description("weiblich")]
        Female = 2,
        [Description("divers")]
        Diverse = 3,
        [Description("unbestimmt")]
        Unknown = 4
    }
}
