using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ValbeRia.Fhir.Entities.R4.Helper;

namespace ValbeRia.Fhir.Entities.Base
{
    /// <summary>
    /// MedicationRequest: one prescribed item with the flags of its prescription (R4 and STU3).
    /// </summary>
    public abstract class GalsavanMedicationRequestBase : GalsavanResource
    {
        public const string CodeDispenseRequest = "{Package}";

        /// <summary>
        /// Fixed per class; both bundles map incoming "MedicationRequest" entries by this same
        /// name.
        /// </summary>
        public override string ResourceType => "MedicationRequest";

        /// <summary>Group id of a recurring prescription (Mehrfachverordnung).</summary>
        [JsonProperty("groupIdentifier")]
        public new string Id { get; set; }

        public string ExternalIdentifier { get; set; }

        public string PatientIdentifier { get; set; }

        public string PractiotionerIdentifier { get; set; }

        public string OrganizationIdentifier { get; set; }

        public string CoverageIdentifier { get; set; }

        /// <summary>Id of the Medication resource (R4: MedicationReference, STU3: MedicationExternalIdentifier).</summary>
        public string MedicationReference { get; set; }

        public string MedicationExternalIdentifier { get; set; }

        public GalsavanMedicationRequestType Type { get; set; }

        public GalsavanFlagState FlagState { get; set; }

        /// <summary>
        /// Kept as text; Issuedate is a separate typed field, and nothing in this class keeps the
        /// two in step.
        /// </summary>
        public string AuthoredOn { get; set; }

        public DateTime? Issuedate { get; set; }

        public string RecipeGrouping { get; set; }

        public ObservableCollection<GalsavanCoding> Codings { get; set; } = new ObservableCollection<GalsavanCoding>();

        /// <summary>
        /// The accident flags are nullable: null means not given, false means explicitly no.
        /// </summary>
        public bool? Accident { get; set; }

        public bool? WorkAccident { get; set; }

        public bool? OccupationalIllness { get; set; }

        /// <summary>
        /// AccidentDate and AccidentPlace belong with Accident; WorkAccidentDate and
        /// WorkAccidentPlace belong with WorkAccident.
        /// </summary>
        public DateTime? AccidentDate { get; set; }

        public string AccidentPlace { get; set; }

        public DateTime? WorkAccidentDate { get; set; }

        public string WorkAccidentPlace { get; set; }

        public bool? IsEmergencyServicesFee { get; set; }

        public bool? Noctu { get; set; }

        public bool? IsBVG { get; set; }

        public bool? BVG { get; set; }

        public bool? FreeOfCharge { get; set; }

        public bool? ChargeFree { get; set; }

        public bool? Hmv { get; set; }

        public bool? Vaccine { get; set; }

        public bool? ConsultationHoursRequired { get; set; }

        public bool? DutyToGiveReasons { get; set; }

        public bool? ArtificialInsemination { get; set; }

        public bool? IsSafetyRegulations { get; set; }

        public bool? IsInformationsmaterial { get; set; }

        public bool? IsInLabel { get; set; }

        public bool? IsOffLabel { get; set; }

        public bool? SubstitutionAllowed { get; set; }

        public bool? DosageFlag { get; set; }

        public string DosageInstructions { get; set; }

        public string Note { get; set; }

        public bool? MPFlag { get; set; }

        /// <summary>
        /// The quantity is held both as one object and as the two fields below; nothing here keeps
        /// them equal.
        /// </summary>
        public GalsavanQuantity DispenseRequest { get; set; }

        public decimal? DispenseRequestQuantityValue { get; set; }

        public string DispenseRequestQuantityUnit { get; set; }

        /// <summary>true: part of a recurring prescription.</summary>
        public bool? Kennzeichen { get; set; }

        public GalsavanRatio Nummerierung { get; set; }

        /// <summary>
        /// Start and end of the period; either may be null on its own.
        /// </summary>
        public DateTime? ZeitraumStart { get; set; }

        public DateTime? ZeitraumEnd { get; set; }

        public string AsvNumber { get; set; }
    }

    /// <summary>
    /// MedicationStatement: a dosage line of the medication plan (R4 and STU3).
    /// </summary>
    public abstract class GalsavanMedicationStatementBase : GalsavanResource
    {
        public override string ResourceType => "MedicationStatement";

        public string ExternalIdentifier { get; set; }

        public string MedicationExternalIdentifier { get; set; }

        public string PatientIdentifier { get; set; }

        public string DoseFreetext { get; set; }

        /// <summary>
        /// Doses per time of day. Null means no value was given for that time, which is distinct
        /// from 0.
        /// </summary>
        public decimal? DoseMorgensValue { get; set; }

        public decimal? DoseNoonValue { get; set; }

        public decimal? DoseEveningsValue { get; set; }

        public decimal? DoseNightValue { get; set; }

        public bool? MedicalPlanFlag { get; set; }
    }

    /// <summary>
    /// DocumentReference: a document (PDF, signed e-prescription) for the practice system.
    /// </summary>
    public abstract class GalsavanDocumentReferenceBase : GalsavanResource
    {
        public const string SystemUrlTypeDocument = "https://fhir.kbv.de/CodeSystem/KBV_CS_FOR_DocumentType";

        public override string ResourceType => "DocumentReference";

        public string ExternalIdentifier { get; set; }

        /// <summary>
        /// Two ids of the same document: one tied to a version, one stable across versions.
        /// </summary>
        public string VersionSpecificIdentifier { get; set; }

        public string VersionIndependentIdentifier { get; set; }

        /// <summary>
        /// Date keeps its UTC offset; CreatedDate and IndexedDate are plain DateTime values without
        /// one.
        /// </summary>
        public DateTimeOffset? Date { get; set; }

        public DateTime? CreatedDate { get; set; }

        public DateTime? IndexedDate { get; set; }

        public ObservableCollection<GalsavanCoding> Codings { get; set; } = new ObservableCollection<GalsavanCoding>();

        /// <summary>
        /// Each identifier has a ...Reference twin; the R4 constructor fills only the Reference
        /// fields.
        /// </summary>
        public string PatientIdentifier { get; set; }

        public string PatientIdentifierReference { get; set; }

        public string PractitionerIdentifier { get; set; }

        public string PractitionerIdentifierReference { get; set; }

        public string OrganizationIdentifier { get; set; }

        public string OrganizationIdentifierReference { get; set; }

        public string CreatingDeviceIdentifier { get; set; }

        public string CreatingDeviceIdentifierReference { get; set; }

        /// <summary>
        /// Starts as an empty collection; it is null only if a caller assigns null.
        /// </summary>
        public ObservableCollection<string> MedicationRequestIdentifiers { get; set; } = new ObservableCollection<string>();
    }

    /// <summary>
    /// Access data of an e-prescription (task id and access code).
    /// </summary>
    public class GalsavanDocumentReferenceERecipeAccess : GalsavanEntity
    {
        public string TaskId { get; set; }

        public string Code { get; set; }
    }
}
