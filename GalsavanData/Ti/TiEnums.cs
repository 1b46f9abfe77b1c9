using System.ComponentModel;

namespace GalsavanData.Ti.Enums
{
    /// <summary>
    /// Several names share one value, so each spelling parses to the same card type. For such a
    /// value, Enum.ToString may return any of the aliases.
    /// </summary>
    public enum TiCardType
    {
        Unknown = 0,
        HBACard = 1,
        HBA = HBACard,
        Hba = HBACard,
        eHBA = HBACard,
        SmbCard = 2,
        SMC_B = SmbCard,
        SmcB = SmbCard,
        Smcb = SmbCard,
        Egk = 3,
        Kvk = 4,
        SmcKt = 5
    }

    /// <summary>
    /// The member names go into request paths, so renaming a member changes the URL.
    /// </summary>
    public enum TiPinType
    {
        PIN_CH,
        PIN_SMC
    }

    /// <summary>
    /// The values are implicit from 0 in declaration order. Inserting or reordering members changes
    /// them wherever they travel as numbers.
    /// </summary>
    public enum TiPinStatus
    {
        Verified,
        Blocked,
        Required,
        Verifiable,
        SMCB_Pin_Empty,
        SMCB_Pin_Verifiable
    }

    public enum TiPinOperationResult
    {
        Success,
        Error,
        Rejected,
        Blocked
    }

    public enum TiDocState
    {
        Created,
        Signed,
        Verified,
        KBV_ERP_OUTCOME_BUNDLE,
        Revoked
    }

    public enum TiDocType
    {
        KBV_ERPBundle,
        Cancellation
    }

    public enum TiGender
    {
        Undefined,
        Male,
        Female,
        Diverse
    }

    public enum TiIdentifierType
    {
        KVID,
        PID,
        KVK
    }

    public enum TiPayorType
    {
        GKV,
        PKV,
        BG,
        SEL
    }

    /// <summary>
    /// The member names mirror the numeric code; 8, 9 and 11 are not defined. The Description holds
    /// the readable text.
    /// </summary>
    public enum TiInsuranceProvider
    {
        [Description("GKV")] _1 = 1,
        [Description("PKV")] _2 = 2,
        [Description("Berufsgenossenschaft")] _3 = 3,
        [Description("Selbstzahler")] _4 = 4,
        [Description("Sozialamt")] _5 = 5,
        [Description("Gesetzliche Pflegeversicherung")] _6 = 6,
        [Description("Private Pflegeversicherung")] _7 = 7,
        [Description("Beihilfe")] _10 = 10,
        [Description("Sonstige Kostenträger")] _12 = 12,
        [Description("Unfallkasse")] _20 = 20
    }

    public enum TiInsuranceType
    {
        Mitglied = 1,
        Familienmitversicherung = 3,
        Rentner = 5
    }

    /// <summary>
    /// The leading underscore is needed because identifiers cannot start with a digit. Each value
    /// equals its two-digit code, so _01 is 1.
    /// </summary>
    public enum TiWop
    {
        _00 = 0, _01 = 1, _02 = 2, _03 = 3, _17 = 17, _20 = 20, _38 = 38, _46 = 46, _47 = 47, _48 = 48,
        _49 = 49, _50 = 50, _51 = 51, _52 = 52, _55 = 55, _60 = 60, _61 = 61, _62 = 62, _71 = 71, _72 = 72,
        _73 = 73, _78 = 78, _83 = 83, _88 = 88, _93 = 93, _98 = 98
    }

    public enum TiPayment
    {
        Free,
        Billable
    }

    /// <summary>
    /// The values start at 2; 0 and 1 are not members.
    /// </summary>
    public enum TiAccidentType
    {
        [Description("Arbeitsunfall")] _2 = 2,
        [Description("Unfall")] _3 = 3,
        [Description("Berufskrankheit")] _4 = 4
    }

    public enum TiMedicationType
    {
        PZN,
        FreeText
    }

    public enum TiMedicationCategory
    {
        Arzneimittel,
        BTM
    }

    public enum TiNormSize
    {
        N1,
        N2,
        N3,
        NA,
        NB,
        A
    }

    public enum TiQualificationType
    {
        Unspecified,
        Physician,
        Dentist,
        Pharmacist,
        Psychotherapist
    }

    public enum TiAsv
    {
        None,
        ASV,
        ASV_DM,
        TSS,
        ASV_DM_TSS,
        ASV_DM_ASV,
        ASV_TSS_DM,
        ASV_TSS_ASV
    }

    public enum TiOrganizationIdentifierType
    {
        [Description("BSNR")] Bsnr,
        [Description("Standortnummer")] Standortnummer
    }

    /// <summary>
    /// Lanr and Zanr are aliases of ANR and ZANR. ToString for these values may yield either name,
    /// and only ANR and ZANR carry a Description.
    /// </summary>
    public enum TiPractitionerIdentifierType
    {
        [Description("LANR")] ANR,
        Lanr = ANR,
        [Description("ZANR")] ZANR,
        Zanr = ZANR
    }

    public enum TiIssueComponent
    {
        [Description("Unbekannt")] Unknown,
        [Description("easyTI")] EasyTi,
        [Description("Konnektor")] Connector,
        [Description("Kartenterminal")] CardTerminal,
        [Description("E-Rezept-Fachdienst")] ErpService
    }
}
