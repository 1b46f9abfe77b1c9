using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Data;
using ValbeRia.Fhir.Entities.Base;
using ValbeRia.Fhir.Entities.Helper;
using ValbeRia.Fhir.Entities.R4.Helper;

namespace ValbeRia.Fhir.Entities.R4
{
    /// <summary>
    /// FHIR Patient.
    /// </summary>
    public class GalsavanPatient : GalsavanResource
    {
        public override string ResourceType => "Patient";

        /// <summary>
        /// FHIR carries name as an array; FirstOfArrayConverter maps it to this single object.
        /// </summary>
        [JsonProperty("name"), JsonConverter(typeof(FhirJson.FirstOfArrayConverter))]
        public GalsavanHumanName HumanName { get; set; } = new GalsavanHumanName();

        [JsonConverter(typeof(FhirJson.FirstOfArrayConverter))]
        public GalsavanAddress Address { get; set; }

        /// <summary>
        /// A PartialDate need not carry a full date; IsEmpty checks the year alone.
        /// </summary>
        [JsonProperty("birthDate")]
        public PartialDate Birthday { get; set; }

        public GalsavanPatientGender Gender { get; set; }

        /// <summary>Insurance number of the insured (KVID or private number).</summary>
        [JsonProperty("insuranceId")]
        public string InsuraceID { get; set; }

        public GalsavanIdentifierType IdentifierType { get; set; }

        public string HaevgContractId { get; set; }

        /// <summary>
        /// Gender, IdentifierType and HaevgContractId are not checked. An empty InsuraceID counts
        /// as filled; only null counts as missing.
        /// </summary>
        public override bool IsEmpty => (HumanName == null || HumanName.IsEmpty) && (Address == null || Address.IsEmpty) && Birthday?.Year == null && InsuraceID == null;
    }

    /// <summary>
    /// FHIR Practitioner; the LANR is the identifier with SystemUrlLanr.
    /// </summary>
    public class GalsavanPractitioner : GalsavanResource
    {
        /// <summary>
        /// Lanr accepts identifiers of both systems, so a ZANR also surfaces as Lanr.
        /// </summary>
        public const string SystemUrlLanr = "https://fhir.kbv.de/NamingSystem/KBV_NS_Base_ANR";

        public const string SystemUrlZanr = "http://fhir.de/NamingSystem/kzbv/zahnarztnummer";

        public override string ResourceType => "Practitioner";

        [JsonProperty("name"), JsonConverter(typeof(FhirJson.FirstOfArrayConverter))]
        public GalsavanHumanName HumanName { get; set; } = new GalsavanHumanName();

        [JsonProperty("identifier")]
        public ObservableCollection<GalsavanIdentifier> Identifiers { get; set; } = new ObservableCollection<GalsavanIdentifier>();

        public GalsavanPractitionerQualificationType QualificationType { get; set; }

        public string QualificationJobTitle { get; set; }

        public string QualificationASVTeamNumber { get; set; }

        /// <summary>
        /// Takes the first match in collection order; null when none matches or Identifiers is
        /// null.
        /// </summary>
        [JsonIgnore]
        public string Lanr => Identifiers?.FirstOrDefault(i => i.System == SystemUrlLanr || i.System == SystemUrlZanr)?.Value;

        /// <summary>
        /// Any ZANR identifier makes the type ZANR even if an ANR is present; no identifiers gives
        /// ANR.
        /// </summary>
        [JsonIgnore]
        public GalsavanPractitionerIdentifierType IdentifierType => Identifiers?.Any(i => i.System == SystemUrlZanr) == true ? GalsavanPractitionerIdentifierType.ZANR : GalsavanPractitionerIdentifierType.ANR;

        /// <summary>
        /// Identifiers whose values are all empty count as empty. QualificationType and
        /// QualificationASVTeamNumber are not checked.
        /// </summary>
        public override bool IsEmpty => (HumanName == null || HumanName.IsEmpty) && (Identifiers == null || Identifiers.All(i => string.IsNullOrEmpty(i.Value))) && QualificationJobTitle == null;
    }

    /// <summary>
    /// FHIR PractitionerRole: the ASV team number and flag of the prescribing practitioner.
    /// </summary>
    public class GalsavanPractitionerRole : GalsavanResource
    {
        public override string ResourceType => "PractitionerRole";

        public string AsvNumber { get; set; }

        /// <summary>
        /// Non-nullable; the bundle's Asv prefers it over the composition's flag whenever a role
        /// exists.
        /// </summary>
        public GalsavanFlagState FlagState { get; set; }
    }

    /// <summary>
    /// FHIR Organization (the practice); OrganizationIdentifier is the BSNR.
    /// </summary>
    public class GalsavanOrganization : GalsavanResource
    {
        public const string SystemUrlBsnr = "https://fhir.kbv.de/NamingSystem/KBV_NS_Base_BSNR";

        /// <summary>
        /// The identifier systems of an organization, in the order they are searched.
        /// </summary>
        public static readonly IReadOnlyList<GalsavanOrganizationIdentifierInfo> IdentifierInfos = new[]
        {
            new GalsavanOrganizationIdentifierInfo(SystemUrlBsnr, "BSNR"),
            new GalsavanOrganizationIdentifierInfo("http://fhir.de/NamingSystem/kzbv/kzvabrechnungsnummer", "KZVA"),
            new GalsavanOrganizationIdentifierInfo("http://fhir.de/sid/dkgev/standortnummer", "LOC"),
            new GalsavanOrganizationIdentifierInfo("http://fhir.de/sid/arge-ik/iknr", "XX"),
            new GalsavanOrganizationIdentifierInfo("https://gematik.de/fhir/sid/telematik-id", "PRN")
        };

        public override string ResourceType => "Organization";

        public string Name { get; set; }

        /// <summary>
        /// Serialized as "bsnr" whatever the property is named.
        /// </summary>
        [JsonProperty("bsnr")]
        public string OrganizationIdentifier { get; set; }

        [JsonConverter(typeof(FhirJson.FirstOfArrayConverter))]
        public GalsavanAddress Address { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        /// <summary>
        /// An empty string in any text field counts as filled; only null counts as missing.
        /// </summary>
        public override bool IsEmpty => Name == null && OrganizationIdentifier == null && (Address == null || Address.IsEmpty) && Phone == null && Fax == null;
    }

    /// <summary>
    /// A date with the day it refers to (e.g. the start of the insurance).
    /// </summary>
    public class GalsavanReferenceDate : GalsavanEntity
    {
        public DateTime? ReferenceDate { get; set; }
    }

    /// <summary>
    /// FHIR Coverage: the insurance of the patient.
    /// </summary>
    public class GalsavanCoverage : GalsavanResource
    {
        public override string ResourceType => "Coverage";

        public string Iknr { get; set; }

        public string IkName { get; set; }

        public string AlternativeIknr { get; set; }

        public GalsavanCoverageInsuranceProvider InsuranceProvider { get; set; }

        public GalsavanCoverageInsuranceType InsuranceType { get; set; }

        public GalsavanCoveragePersonsSpecialGroup Bpg { get; set; }

        public GalsavanCoverageDmp Dmp { get; set; }

        public string Wop { get; set; }

        public bool? PatientPayment { get; set; }

        public PartialDate InsuranceEndDate { get; set; }

        public GalsavanReferenceDate InsuranceStartDate { get; set; }

        public int? InsuranceMaxRemainingYears { get; set; }

        public string PriceGroup { get; set; }

        /// <summary>
        /// Non-nullable, so false and "not given" cannot be told apart.
        /// </summary>
        public bool HasBeenPaid { get; set; }

        public string SKTAdditionalInformation { get; set; }

        /// <summary>
        /// AlternativeIknr, InsuranceStartDate, InsuranceMaxRemainingYears, PriceGroup, HasBeenPaid
        /// and SKTAdditionalInformation play no part in emptiness.
        /// </summary>
        public override bool IsEmpty => Iknr == null && IkName == null && InsuranceProvider == GalsavanCoverageInsuranceProvider.None && InsuranceType == GalsavanCoverageInsuranceType.None
            && Bpg == GalsavanCoveragePersonsSpecialGroup.None && Dmp == GalsavanCoverageDmp.NotInformed && Wop == null && PatientPayment == null && InsuranceEndDate?.Year == null;
    }

    /// <summary>
    /// FHIR Composition: the call context (start-up context) and the flag of the bundle.
    /// </summary>
    public class GalsavanComposition : GalsavanResource
    {
        public const string ExtensionUrlStartUpContext = "https://fhir.kbv.de/StructureDefinition/KBV_EX_PVS_StartUpContext";

        public const string SystemUrlStartUpContext = "https://fhir.kbv.de/CodeSystem/KBV_CS_PVS_StartUpContext";

        /// <summary>Start-up context value of the electronic cancellation.</summary>
        public const string StartUpContextElectronicCancellation = "12";

        public override string ResourceType => "Composition";

        /// <summary>
        /// The extension array is read into these codings. FhirStartUpContext picks the entry whose
        /// ExtensionUrl equals ExtensionUrlStartUpContext.
        /// </summary>
        [JsonProperty("extension")]
        public ObservableCollection<GalsavanCoding> Codings { get; set; } = new ObservableCollection<GalsavanCoding>();

        public GalsavanFlagState FlagState { get; set; }

        [JsonProperty("date")]
        public DateTimeOffset? DocumentationTime { get; set; }

        /// <summary>
        /// The code of the start-up context extension; null when it is missing.
        /// </summary>
        [JsonIgnore]
        public string FhirStartUpContext => Codings?.FirstOrDefault(c => c.ExtensionUrl == ExtensionUrlStartUpContext)?.Code;
    }

    /// <summary>
    /// FHIR Observation with a numeric value (weight, height, creatinine).
    /// </summary>
    public abstract class GalsavanObservationValue<TUnit> : GalsavanResource
    {
        /// <summary>
        /// Weight, height and creatinine share this resource type; only Profile tells them apart.
        /// </summary>
        public override string ResourceType => "Observation";

        public decimal? Value { get; set; }

        public TUnit Unit { get; set; }
    }

    public class GalsavanObservationWeight : GalsavanObservationValue<GalsavanObservationWeightUnit>
    {
        /// <summary>
        /// ObservationClass matches incoming observations against this exact text. Changing it
        /// stops them from being mapped to this class.
        /// </summary>
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_Base_Observation_Body_Weight";
    }

    public class GalsavanObservationHeight : GalsavanObservationValue<GalsavanObservationHeightUnit>
    {
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_Base_Observation_Body_Height";
    }

    /// <summary>
    /// The unit is free text here, unlike the unit types of weight and height.
    /// </summary>
    public class GalsavanObservationCreatinine : GalsavanObservationValue<string>
    {
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_MIO_Observation_Creatinine";
    }

    /// <summary>
    /// FHIR Observation with a yes/no value (pregnant, breast feeding).
    /// </summary>
    public abstract class GalsavanObservationFlag : GalsavanResource
    {
        public override string ResourceType => "Observation";

        /// <summary>
        /// Null means no statement; false means explicitly not.
        /// </summary>
        public bool? Value { get; set; }
    }

    public class GalsavanObservationPregnant : GalsavanObservationFlag
    {
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_MIO_Observation_Pregnancy";
    }

    public class GalsavanObservationBreastFeeding : GalsavanObservationFlag
    {
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_MIO_Observation_Breastfeeding";
    }

    /// <summary>
    /// FHIR AllergyIntolerance (as text).
    /// </summary>
    public class GalsavanPatientAllergyIntolerance : GalsavanResource
    {
        public override string ResourceType => "AllergyIntolerance";

        public string Description { get; set; }
    }

    /// <summary>
    /// FHIR Condition (an ICD-10 diagnosis).
    /// </summary>
    public class GalsavanPatientCondition : GalsavanResource
    {
        public override string ResourceType => "Condition";

        public string Icd10Code { get; set; }
    }

    /// <summary>
    /// FHIR MedicationRequest (R4).
    /// </summary>
    public class GalsavanMedicationRequest : GalsavanMedicationRequestBase
    {
        public GalsavanMedicationRequest()
        {
        }

        /// <summary>
        /// The role identifier is stored in PractiotionerIdentifier. The medication id goes to
        /// MedicationReference, the R4 slot.
        /// </summary>
        public GalsavanMedicationRequest(string patientIdentifier, string practitionerRoleIdentifier, string coverageIdentifier, string medicationIdentifier)
        {
            PatientIdentifier = patientIdentifier;
            PractiotionerIdentifier = practitionerRoleIdentifier;
            CoverageIdentifier = coverageIdentifier;
            MedicationReference = medicationIdentifier;
        }
    }

    /// <summary>
    /// FHIR MedicationStatement (R4).
    /// </summary>
    public class GalsavanMedicationStatement : GalsavanMedicationStatementBase
    {
    }

    /// <summary>
    /// Fields shared by the R4 Medication profiles.
    /// </summary>
    public abstract class GalsavanMedicationBase : GalsavanResource
    {
        public override string ResourceType => "Medication";

        public GalsavanMedicationCategoryCode? MedicationCategoryCode { get; set; }

        public bool IsMedicationVaccine { get; set; }

        public string Form { get; set; }

        public string HmvClassificationCode { get; set; }

        public string HmvProductCode { get; set; }

        public string HmvProductName { get; set; }

        public string HmvCondition { get; set; }

        public string HmvPeriod { get; set; }

        public string HmvJustification { get; set; }
    }

    /// <summary>
    /// Medication by PZN (KBV_PR_ERP_Medication_PZN).
    /// </summary>
    public class GalsavanMedicationPZN : GalsavanMedicationFreeText
    {
        /// <summary>
        /// Inherits Description and ExternalIdentifier from the free-text class; only this profile
        /// string tells the two apart.
        /// </summary>
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_ERP_Medication_PZN";

        public string PZN { get; set; }

        public string TradeName { get; set; }

        public decimal? Avp { get; set; }

        public bool IsOverTheCounter { get; set; }

        public GalsavanRatio Amount { get; set; }

        public GalsavanMedicationNormSize NormSize { get; set; }

        public ObservableCollection<GalsavanIngredient> Ingredients { get; set; } = new ObservableCollection<GalsavanIngredient>();
    }

    /// <summary>
    /// Medication as free text (KBV_PR_ERP_Medication_FreeText).
    /// </summary>
    public class GalsavanMedicationFreeText : GalsavanMedicationBase
    {
        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_ERP_Medication_FreeText";

        public string Description { get; set; }

        public string ExternalIdentifier { get; set; }
    }

    /// <summary>
    /// Digital health application (DiGA) as medication.
    /// </summary>
    public class GalsavanMedicationDiga : GalsavanResource
    {
        /// <summary>
        /// Not derived from GalsavanMedicationBase, so it lacks the category and HMV fields and
        /// declares the resource type itself.
        /// </summary>
        public override string ResourceType => "Medication";

        public override string Profile => "https://fhir.kbv.de/StructureDefinition/KBV_PR_EVDGA_HealthAppRequest";

        public string PZN { get; set; }

        public string Name { get; set; }

        public string ModulName { get; set; }

        public string PrescriptionUnit { get; set; }

        public string ManufacturerName { get; set; }

        public string ManufacturerContactPerson { get; set; }

        public string ManufacturerContactDetails { get; set; }

        /// <summary>
        /// Non-nullable, so a missing price reads as 0; the same applies to the two amounts below.
        /// </summary>
        public decimal Price { get; set; }

        public decimal AdditionalCosts { get; set; }

        public decimal MaximumAmountReimbursementRate { get; set; }

        public string UseDuration { get; set; }

        public string ExclusionCriteria { get; set; }

        public GalsavanMedicationPZNDiGAStatus Status { get; set; }

        public GalsavanMedicationPZNDiGAOptionalDevicesNecessity OptionalDevicesNecessity { get; set; }

        public string RequiredOptionalDevices { get; set; }

        public List<GalsavanIcd10> Indications { get; set; } = new List<GalsavanIcd10>();

        public List<GalsavanIcd10> Contraindications { get; set; } = new List<GalsavanIcd10>();

        public List<string> InappropriateGenderGroups { get; set; } = new List<string>();

        public List<string> AgeGroups { get; set; } = new List<string>();

        public List<string> AvailableLanguageVersions { get; set; } = new List<string>();
    }

    /// <summary>
    /// FHIR DocumentReference (R4): one attachment and the e-prescription access.
    /// </summary>
    public class GalsavanDocumentReference : GalsavanDocumentReferenceBase
    {
        public GalsavanDocumentReference()
        {
        }

        /// <summary>
        /// Fills only the ...Reference fields; the plain identifier fields stay null.
        /// </summary>
        public GalsavanDocumentReference(string patientIdentifier, string practitionerIdentifier, string organizationIdentifier)
        {
            PatientIdentifierReference = patientIdentifier;
            PractitionerIdentifierReference = practitionerIdentifier;
            OrganizationIdentifierReference = organizationIdentifier;
        }

        public GalsavanDocumentReferenceDocumentType DocumentType { get; set; }

        public GalsavanDocumentReferenceContentItem Content { get; set; }

        public GalsavanDocumentReferenceERecipeAccess ERecipeAccess { get; set; }
    }

    /// <summary>
    /// Target of a provenance (the e-prescription bundle or a document reference).
    /// </summary>
    public class GalsavanProvenanceTarget : GalsavanEntity
    {
        public string ElementReference { get; set; }

        public string Type { get; set; }
    }

    /// <summary>
    /// FHIR Provenance: confirms to the practice system that an e-prescription was sent.
    /// </summary>
    public class GalsavanProvenanceEPrescription : GalsavanResource
    {
        /// <summary>
        /// Values for GalsavanProvenanceTarget.Type.
        /// </summary>
        public const string TargetBundleType = "Bundle";

        public const string TargetDocuRefType = "DocumentReference";

        public override string ResourceType => "Provenance";

        public ObservableCollection<GalsavanProvenanceTarget> Targets { get; set; } = new ObservableCollection<GalsavanProvenanceTarget>();

        /// <summary>
        /// Kept as text, not parsed.
        /// </summary>
        public string Recorded { get; set; }

        public string WhoReference { get; set; }

        public string OnBehalfOf { get; set; }
    }
}
