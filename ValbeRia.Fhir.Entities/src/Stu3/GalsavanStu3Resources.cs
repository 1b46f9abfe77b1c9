using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ZalvoVel.Data;
using Newtonsoft.Json;
using ValbeRia.Fhir.Entities.Base;

namespace ValbeRia.Fhir.Entities.Stu3
{
    /// <summary>
    /// FHIR Practitioner (STU3); same fields as in R4.
    /// </summary>
    public class GalsavanPractitioner : R4.GalsavanPractitioner
    {
    }

    /// <summary>
    /// FHIR Coverage (STU3, KBV profile of the electronic health card data).
    /// </summary>
    public class GalsavanCoverage : GalsavanResource
    {
        public override string ResourceType => "Coverage";

        public string InsuranceID { get; set; }

        public string ElectronicHealthCardId { get; set; }

        /// <summary>IKNR of the insurer.</summary>
        [JsonProperty("iknr")]
        public string PayorIdentifierValue { get; set; }

        [JsonProperty("ikName")]
        public string PayorDisplayName { get; set; }

        public bool PatientWithoutPayorIdentifierValue { get; set; }

        public GalsavanCoverageCostUnitType CostUnitType { get; set; }

        public GalsavanCoverageInsuranceType InsuranceType { get; set; }

        public GalsavanCoveragePersonsSpecialGroup PersonsSpecialGroup { get; set; }

        public GalsavanCoverageDmp Dmp { get; set; }

        public GalsavanCoverageWop Wop { get; set; } = GalsavanCoverageWop.NotSet;

        public GalsavanCoverageCoPaymentState CoPaymentState { get; set; }

        public int? InsuranceEndYear { get; set; }

        public int? InsuranceEndMonth { get; set; }

        public DateTime? InsuranceStartDate { get; set; }

        public int InsuranceMaxRemainingYears { get; set; }

        public string PriceGroup { get; set; }

        public bool HasBeenPaid { get; set; }

        [JsonIgnore]
        public string Iknr => PayorIdentifierValue;

        public override bool IsEmpty => InsuranceID == null && ElectronicHealthCardId == null && PayorIdentifierValue == null && PayorDisplayName == null;
    }

    /// <summary>
    /// Dosage form of the medication plan (BMP key table).
    /// </summary>
    public enum GalsavanMedicationDosageForm
    {
        None = 0,
        TAB, FTA, KAP, HKP, WKA, BTA, RET, SUP, TRO, LSG, SIR, SAF, SUS, SAL, CRE, GEL, PFL, SPR, INJ, INF, AUG, OHR, NAS, DOS, PUL, GRA, BEU, LUT, KAU, ZAP
    }

    /// <summary>
    /// Unit code of a dose of the medication plan.
    /// </summary>
    public enum GalsavanMedicationStatementDosisUnit
    {
        [Description("")]
        None = 0,
        [Description("1")]
        Code1 = 1
    }

    /// <summary>
    /// Ingredient of a STU3 medication.
    /// </summary>
    public class GalsavanMedicationIngredient : GalsavanEntity
    {
        public string Name { get; set; }

        public string AtcCode { get; set; }

        public decimal? PotencyValue { get; set; }

        public string PotencyUnit { get; set; }

        public string PotencyCode { get; set; }

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// FHIR Medication (STU3): a product by PZN, an aid (HMV) or free text.
    /// </summary>
    public class GalsavanMedication : GalsavanResource
    {
        public override string ResourceType => "Medication";

        public string ExternalIdentifier { get; set; }

        /// <summary>Id the medication requests refer to.</summary>
        [JsonIgnore]
        public new string Id => ExternalIdentifier ?? Identifier;

        public string Pzn { get; set; }

        public string TradeName { get; set; }

        public string Name { get; set; }

        public decimal? Avp { get; set; }

        public string DosageFormText { get; set; }

        public GalsavanMedicationDosageForm BMPDosageForm { get; set; }

        public decimal? PackageSizeValue { get; set; }

        public string PackageSizeUnit { get; set; }

        public string Manufacturer { get; set; }

        public bool IsOverTheCounter { get; set; }

        public string RegulationDescription { get; set; }

        public ObservableCollection<GalsavanMedicationNormSize> NormSizes { get; set; } = new ObservableCollection<GalsavanMedicationNormSize>();

        public ObservableCollection<GalsavanMedicationIngredient> MedicationIngredients { get; set; } = new ObservableCollection<GalsavanMedicationIngredient>();

        public string HmvClassificationCode { get; set; }

        public string HmvProductCode { get; set; }

        public string HmvProductName { get; set; }

        public string HmvCondition { get; set; }

        public string HmvPeriod { get; set; }

        public string HmvJustification { get; set; }
    }

    /// <summary>
    /// FHIR MedicationRequest (STU3).
    /// </summary>
    public class GalsavanMedicationRequest : GalsavanMedicationRequestBase
    {
    }

    /// <summary>
    /// FHIR MedicationStatement (STU3) with the unit codes of the four daily doses.
    /// </summary>
    public class GalsavanMedicationStatement : GalsavanMedicationStatementBase
    {
        public GalsavanMedicationStatementDosisUnit DoseMorgensCode { get; set; }

        public GalsavanMedicationStatementDosisUnit DoseNoonCode { get; set; }

        public GalsavanMedicationStatementDosisUnit DoseEveningsCode { get; set; }

        public GalsavanMedicationStatementDosisUnit DoseNightCode { get; set; }
    }

    /// <summary>
    /// Type of a STU3 document reference; [Description2] holds its code.
    /// </summary>
    public enum GalsavanDocumentReferenceDocumentType
    {
        [Description("Patientenausdruck E-Rezept"), Description2("patientNoteERecipe")]
        PatientNoteERecipe = 0,
        [Description("Patienten-Ressourcen-Bundle"), Description2("patientResourceBundle")]
        PatientResourceBundle,
        [Description("Trägersegment"), Description2("carrierSegment")]
        CarrierSegment,
        [Description("Trägersegment Medikationsplan"), Description2("carrierSegmentEmp")]
        CarrierSegmentEmp,
        [Description("Trägersegment (ausschließlich)"), Description2("carrierSegmentExclusively")]
        CarrierSegmentExclusively,
        [Description("Deckblatt"), Description2("coverSheet")]
        CoverSheet,
        [Description("Deckblatt Medikationsplan"), Description2("coverSheetMedicationPlan")]
        CoverSheetMedicationPlan,
        [Description("Rezeptsatz"), Description2("prescriptionSet")]
        PrescriptionSet,
        [Description("Dringlichkeitsbescheinigung"), Description2("urgencyCertificate")]
        UrgencyCertificate
    }

    /// <summary>
    /// FHIR DocumentReference (STU3): several attachments and e-prescription accesses.
    /// </summary>
    public class GalsavanDocumentReference : GalsavanDocumentReferenceBase
    {
        public GalsavanDocumentReferenceDocumentType DocumentType { get; set; }

        /// <summary>Document type as sent by the practice system (e.g. EMP for the medication plan).</summary>
        public R4.Helper.GalsavanCodeableConcept Type { get; set; }

        public ObservableCollection<GalsavanDocumentReferenceContentItem> Content { get; set; } = new ObservableCollection<GalsavanDocumentReferenceContentItem>();

        public ObservableCollection<GalsavanDocumentReferenceERecipeAccess> ERecipeAccesses { get; set; } = new ObservableCollection<GalsavanDocumentReferenceERecipeAccess>();

        public ObservableCollection<string> MedicationRequestExternalIdetifiers { get; set; } = new ObservableCollection<string>();
    }
}
