using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Fhir.Entities.Base;

namespace ValbeRia.Fhir.Entities.R4
{
    /// <summary>
    /// Bundle from the practice system (PVS) to the program (R4): the patient, the practitioners,
    /// the practice, the insurance, the call context and the patient's observations.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GalsavanBundlePvsGalsavan : GalsavanBundle
    {
        public GalsavanPatient GalsavanPatient { get; set; }

        /// <summary>The issuing practitioner first, then the responsible one.</summary>
        public ObservableCollection<GalsavanPractitioner> GalsavanPractitioners { get; set; } = new ObservableCollection<GalsavanPractitioner>();

        /// <summary>
        /// Single slot; AddResource lets a later PractitionerRole replace an earlier one.
        /// </summary>
        public GalsavanPractitionerRole GalsavanPractitionerRole { get; set; }

        public GalsavanOrganization GalsavanOrganization { get; set; }

        public GalsavanCoverage GalsavanCoverage { get; set; }

        public GalsavanComposition GalsavanComposition { get; set; }

        public GalsavanObservationWeight GalsavanPatientWeight { get; set; }

        public GalsavanObservationHeight GalsavanPatientHeight { get; set; }

        public GalsavanObservationCreatinine GalsavanPatientCreatinineValue { get; set; }

        public GalsavanObservationPregnant GalsavanPatientPregnant { get; set; }

        public GalsavanObservationBreastFeeding GalsavanPatientBreastFeeding { get; set; }

        public ObservableCollection<GalsavanPatientAllergyIntolerance> GalsavanPatientAllergyIntolerances { get; set; } = new ObservableCollection<GalsavanPatientAllergyIntolerance>();

        public ObservableCollection<GalsavanPatientCondition> GalsavanPatientConditions { get; set; } = new ObservableCollection<GalsavanPatientCondition>();

        public ObservableCollection<GalsavanMedicationRequest> GalsavanMedicationRequests { get; set; } = new ObservableCollection<GalsavanMedicationRequest>();

        public ObservableCollection<GalsavanMedicationStatement> GalsavanMedicationStatements { get; set; } = new ObservableCollection<GalsavanMedicationStatement>();

        public ObservableCollection<GalsavanMedicationPZN> GalsavanMedicationPZNs { get; set; } = new ObservableCollection<GalsavanMedicationPZN>();

        public ObservableCollection<GalsavanMedicationFreeText> GalsavanMedicationFreeTexts { get; set; } = new ObservableCollection<GalsavanMedicationFreeText>();

        public ObservableCollection<GalsavanMedicationDiga> GalsavanMedicationDigas { get; set; } = new ObservableCollection<GalsavanMedicationDiga>();

        public ObservableCollection<GalsavanDocumentReference> GalsavanDocumentReferences { get; set; } = new ObservableCollection<GalsavanDocumentReference>();

        /// <summary>
        /// Null when no practitioner was added.
        /// </summary>
        [JsonIgnore]
        public GalsavanPractitioner GalsavanPractitionerIssuing => GalsavanPractitioners.ElementAtOrDefault(0);

        /// <summary>
        /// Null when fewer than two practitioners were added. AddResource sets the order from
        /// arrival order.
        /// </summary>
        [JsonIgnore]
        public GalsavanPractitioner GalsavanPractitionerResponsible => GalsavanPractitioners.ElementAtOrDefault(1);

        /// <summary>
        /// Observations, allergies, conditions, medications, requests and documents are not
        /// checked. A bundle holding only those counts as empty.
        /// </summary>
        [JsonIgnore]
        public override bool IsEmpty => GalsavanPatient == null && GalsavanPractitioners.Count == 0 && GalsavanOrganization == null && GalsavanCoverage == null && GalsavanComposition == null;

        /// <summary>
        /// Compares the raw code text with "12", and gives false without a composition.
        /// FhirCallContext parses the text instead, so " 12" or "+12" count there but not here.
        /// </summary>
        [JsonIgnore]
        public bool IsStartUpContextElectronicCancellation => GalsavanComposition?.FhirStartUpContext == GalsavanComposition.StartUpContextElectronicCancellation;

        /// <summary>
        /// The call context of the composition; Unknown_None when missing or not 1 to 12.
        /// </summary>
        public FhirStartUpContext FhirCallContext()
        {
            // A null or non-numeric code fails TryParse. The range check relies on Context1 to
            // Context12 being contiguous numbers. E.g. "5" gives (FhirStartUpContext)5, while "0"
            // or "13" give Unknown_None.
            return int.TryParse(GalsavanComposition?.FhirStartUpContext, out int value) && value >= (int)FhirStartUpContext.Context1 && value <= (int)FhirStartUpContext.Context12 ? (FhirStartUpContext)value : FhirStartUpContext.Unknown_None;
        }

        #region Flat view of the patient data

        [JsonIgnore] public string Bsnr => GalsavanOrganization?.OrganizationIdentifier;
        /// <summary>
        /// Falls back only when there is no issuing practitioner. An issuing practitioner without
        /// an ANR/ZANR identifier yields null, not the responsible one's number.
        /// </summary>
        [JsonIgnore] public string Lanr => (GalsavanPractitionerIssuing ?? GalsavanPractitionerResponsible)?.Lanr;
        [JsonIgnore] public string PatientInsuraceID => GalsavanPatient?.InsuraceID;
        [JsonIgnore] public string Iknr => GalsavanCoverage?.Iknr;
        [JsonIgnore] public string AlternativeIknr => GalsavanCoverage?.AlternativeIknr;
        /// <summary>
        /// False without a coverage; true for a coverage whose Iknr is null or empty.
        /// </summary>
        [JsonIgnore] public bool PatientWithoutIknr => GalsavanCoverage != null && string.IsNullOrEmpty(GalsavanCoverage.Iknr);
        [JsonIgnore] public string IkName => GalsavanCoverage?.IkName;
        [JsonIgnore] public string Wop => GalsavanCoverage?.Wop;
        [JsonIgnore] public bool? PatientPayment => GalsavanCoverage?.PatientPayment;
        /// <summary>
        /// Null when there is no coverage or no end date.
        /// </summary>
        [JsonIgnore] public int? InsuranceEndYear => GalsavanCoverage?.InsuranceEndDate?.Year;
        [JsonIgnore] public int? InsuranceEndMonth => GalsavanCoverage?.InsuranceEndDate?.Month;
        /// <summary>
        /// Without a coverage these fall back to None, and Dmp to NotInformed. These are the same
        /// values GalsavanCoverage.IsEmpty treats as unset.
        /// </summary>
        [JsonIgnore] public GalsavanCoverageInsuranceProvider InsuranceProvider => GalsavanCoverage?.InsuranceProvider ?? GalsavanCoverageInsuranceProvider.None;
        [JsonIgnore] public GalsavanCoverageInsuranceType InsuranceType => GalsavanCoverage?.InsuranceType ?? GalsavanCoverageInsuranceType.None;
        [JsonIgnore] public GalsavanCoveragePersonsSpecialGroup Bpg => GalsavanCoverage?.Bpg ?? GalsavanCoveragePersonsSpecialGroup.None;
        [JsonIgnore] public GalsavanCoverageDmp Dmp => GalsavanCoverage?.Dmp ?? GalsavanCoverageDmp.NotInformed;
        [JsonIgnore] public string SKTAdditionalInformation => GalsavanCoverage?.SKTAdditionalInformation;
        /// <summary>
        /// The role's flag wins whenever a role exists, even if it is None. The composition's flag
        /// is used only when there is no role.
        /// </summary>
        [JsonIgnore] public GalsavanFlagState Asv => GalsavanPractitionerRole?.FlagState ?? GalsavanComposition?.FlagState ?? GalsavanFlagState.None;
        /// <summary>
        /// Null rather than an empty array when there are no entries; entries without text appear
        /// as null elements.
        /// </summary>
        [JsonIgnore] public string[] Allergies => GalsavanPatientAllergyIntolerances.Count == 0 ? null : GalsavanPatientAllergyIntolerances.Select(a => a.Description).ToArray();
        [JsonIgnore] public string[] IcdCodes => GalsavanPatientConditions.Count == 0 ? null : GalsavanPatientConditions.Select(c => c.Icd10Code).ToArray();

        #endregion

        /// <summary>
        /// Missing single slots come through as null entries. The order is composition, patient,
        /// practitioners, then the rest.
        /// </summary>
        protected override IEnumerable<GalsavanResource> GetResources()
        {
            return new GalsavanResource[] { GalsavanComposition, GalsavanPatient }
                .Concat(GalsavanPractitioners)
                .Concat(new GalsavanResource[] { GalsavanPractitionerRole, GalsavanOrganization, GalsavanCoverage, GalsavanPatientWeight, GalsavanPatientHeight, GalsavanPatientCreatinineValue, GalsavanPatientPregnant, GalsavanPatientBreastFeeding })
                .Concat(GalsavanPatientAllergyIntolerances).Concat(GalsavanPatientConditions)
                .Concat(GalsavanMedicationPZNs).Concat(GalsavanMedicationFreeTexts).Concat(GalsavanMedicationDigas)
                .Concat(GalsavanMedicationRequests).Concat(GalsavanMedicationStatements).Concat(GalsavanDocumentReferences);
        }

        /// <summary>
        /// Null for resource types this bundle does not keep.
        /// </summary>
        protected override Type ResourceClass(string resourceType, string profile)
        {
            switch (resourceType)
            {
                case "Patient": return typeof(GalsavanPatient);
                case "Practitioner": return typeof(GalsavanPractitioner);
                case "PractitionerRole": return typeof(GalsavanPractitionerRole);
                case "Organization": return typeof(GalsavanOrganization);
                case "Coverage": return typeof(GalsavanCoverage);
                case "Composition": return typeof(GalsavanComposition);
                case "AllergyIntolerance": return typeof(GalsavanPatientAllergyIntolerance);
                case "Condition": return typeof(GalsavanPatientCondition);
                case "MedicationRequest": return typeof(GalsavanMedicationRequest);
                case "MedicationStatement": return typeof(GalsavanMedicationStatement);
                case "DocumentReference": return typeof(GalsavanDocumentReference);
                case "Medication": return MedicationClass(profile);
                case "Observation": return ObservationClass(profile);
                default: return null;
            }
        }

        /// <summary>
        /// Medication class for a meta.profile (R4 bundles of both directions); PZN for any other profile.
        /// </summary>
        internal static Type MedicationClass(string profile)
        {
            // Reads Profile from throwaway instances, so each profile string lives only in its
            // class. A null or unknown profile maps to PZN, which is why PZN's own profile is
            // never tested.
            return profile == new GalsavanMedicationFreeText().Profile ? typeof(GalsavanMedicationFreeText)
                : profile == new GalsavanMedicationDiga().Profile ? typeof(GalsavanMedicationDiga)
                : typeof(GalsavanMedicationPZN);
        }

        /// <summary>
        /// Observation class for a meta.profile (R4 and STU3 bundles); null for observations the bundles do not keep.
        /// </summary>
        internal static Type ObservationClass(string profile)
        {
            // Unknown observation profiles give null, so other Observations get no class here.
            return profile == new GalsavanObservationWeight().Profile ? typeof(GalsavanObservationWeight)
                : profile == new GalsavanObservationHeight().Profile ? typeof(GalsavanObservationHeight)
                : profile == new GalsavanObservationCreatinine().Profile ? typeof(GalsavanObservationCreatinine)
                : profile == new GalsavanObservationPregnant().Profile ? typeof(GalsavanObservationPregnant)
                : profile == new GalsavanObservationBreastFeeding().Profile ? typeof(GalsavanObservationBreastFeeding)
                : null;
        }

        /// <summary>
        /// Single slots keep the last resource of their kind. Lists keep arrival order, which
        /// decides the issuing (first) and responsible (second) practitioner. PZN must stay above
        /// free text because it derives from it.
        /// </summary>
        protected override void AddResource(GalsavanResource resource)
        {
            switch (resource)
            {
                case GalsavanPatient patient: GalsavanPatient = patient; break;
                case GalsavanPractitioner practitioner: GalsavanPractitioners.Add(practitioner); break;
                case GalsavanPractitionerRole role: GalsavanPractitionerRole = role; break;
                case GalsavanOrganization organization: GalsavanOrganization = organization; break;
                case GalsavanCoverage coverage: GalsavanCoverage = coverage; break;
                case GalsavanComposition composition: GalsavanComposition = composition; break;
                case GalsavanPatientAllergyIntolerance allergy: GalsavanPatientAllergyIntolerances.Add(allergy); break;
                case GalsavanPatientCondition condition: GalsavanPatientConditions.Add(condition); break;
                case GalsavanMedicationRequest request: GalsavanMedicationRequests.Add(request); break;
                case GalsavanMedicationStatement statement: GalsavanMedicationStatements.Add(statement); break;
                case GalsavanDocumentReference reference: GalsavanDocumentReferences.Add(reference); break;
                case GalsavanMedicationPZN pzn: GalsavanMedicationPZNs.Add(pzn); break;
                case GalsavanMedicationFreeText freeText: GalsavanMedicationFreeTexts.Add(freeText); break;
                case GalsavanMedicationDiga diga: GalsavanMedicationDigas.Add(diga); break;
                case GalsavanObservationWeight weight: GalsavanPatientWeight = weight; break;
                case GalsavanObservationHeight height: GalsavanPatientHeight = height; break;
                case GalsavanObservationCreatinine creatinine: GalsavanPatientCreatinineValue = creatinine; break;
                case GalsavanObservationPregnant pregnant: GalsavanPatientPregnant = pregnant; break;
                case GalsavanObservationBreastFeeding breastFeeding: GalsavanPatientBreastFeeding = breastFeeding; break;
            }
        }
    }
}
