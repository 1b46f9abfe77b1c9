using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Data;
using ValbeRia.Fhir.Entities.Base;
using ValbeRia.Fhir.Entities.R4;

namespace ValbeRia.Fhir.Entities.Stu3
{
    /// <summary>
    /// Bundle from the practice system (PVS) to the program (STU3): the patient, the practitioners,
    /// the practice, the insurance, the call context and the patient's observations.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GalsavanBundlePvsGalsavan : GalsavanBundle
    {
        /// <summary>
        /// The patient is the R4 type, matching what ResourceClass returns for "Patient".
        /// </summary>
        public R4.GalsavanPatient GalsavanPatient { get; set; }

        /// <summary>The issuing practitioner first, then the responsible one.</summary>
        public ObservableCollection<GalsavanPractitioner> GalsavanPractitioners { get; set; } = new ObservableCollection<GalsavanPractitioner>();

        public GalsavanPractitionerRole GalsavanPractitionerRole { get; set; }

        public GalsavanOrganization GalsavanOrganization { get; set; }

        public GalsavanCoverage GalsavanCoverage { get; set; }

        public R4.GalsavanComposition GalsavanComposition { get; set; }

        public GalsavanObservationWeight GalsavanPatientWeight { get; set; }

        public GalsavanObservationHeight GalsavanPatientHeight { get; set; }

        public GalsavanObservationCreatinine GalsavanPatientCreatinineValue { get; set; }

        public GalsavanObservationPregnant GalsavanPatientPregnant { get; set; }

        public GalsavanObservationBreastFeeding GalsavanPatientBreastFeeding { get; set; }

        public ObservableCollection<GalsavanPatientAllergyIntolerance> GalsavanPatientAllergyIntolerances { get; set; } = new ObservableCollection<GalsavanPatientAllergyIntolerance>();

        public ObservableCollection<GalsavanPatientCondition> GalsavanPatientConditions { get; set; } = new ObservableCollection<GalsavanPatientCondition>();

        public ObservableCollection<GalsavanMedicationRequest> GalsavanMedicationRequests { get; set; } = new ObservableCollection<GalsavanMedicationRequest>();

        public ObservableCollection<GalsavanMedicationStatement> GalsavanMedicationStatements { get; set; } = new ObservableCollection<GalsavanMedicationStatement>();

        public ObservableCollection<GalsavanMedication> GalsavanMedications { get; set; } = new ObservableCollection<GalsavanMedication>();

        public ObservableCollection<GalsavanDocumentReference> GalsavanDocumentReferences { get; set; } = new ObservableCollection<GalsavanDocumentReference>();

        /// <summary>
        /// Null when no practitioner was added.
        /// </summary>
        [JsonIgnore]
        public GalsavanPractitioner GalsavanPractitionerIssuing => GalsavanPractitioners.ElementAtOrDefault(0);

        /// <summary>
        /// Null unless at least two practitioners were added. With only one, that practitioner is
        /// the issuing one and there is no responsible one.
        /// </summary>
        [JsonIgnore]
        public GalsavanPractitioner GalsavanPractitionerResponsible => GalsavanPractitioners.ElementAtOrDefault(1);

        /// <summary>
        /// Aliases are JsonIgnore'd so that, under opt-in serialization, nothing appears twice.
        /// </summary>
        [JsonIgnore]
        public GalsavanCoverage Coverage => GalsavanCoverage;

        [JsonIgnore]
        public R4.GalsavanComposition StartUpContext => GalsavanComposition;

        /// <summary>
        /// Ignores the role, the observations, allergies, conditions, medications and documents. A
        /// bundle holding only those counts as empty.
        /// </summary>
        [JsonIgnore]
        public override bool IsEmpty => GalsavanPatient == null && GalsavanPractitioners.Count == 0 && GalsavanOrganization == null && GalsavanCoverage == null && GalsavanComposition == null;


        protected override IEnumerable<GalsavanResource> GetResources()
        {
            // Unset single resources enter the sequence as null entries. Composition comes first
            // and the practitioners keep their list order, which decides issuing and responsible.
            return new GalsavanResource[] { GalsavanComposition, GalsavanPatient }
                .Concat(GalsavanPractitioners)
                .Concat(new GalsavanResource[] { GalsavanPractitionerRole, GalsavanOrganization, GalsavanCoverage, GalsavanPatientWeight, GalsavanPatientHeight, GalsavanPatientCreatinineValue, GalsavanPatientPregnant, GalsavanPatientBreastFeeding })
                .Concat(GalsavanPatientAllergyIntolerances).Concat(GalsavanPatientConditions)
                .Concat(GalsavanMedications)
                .Concat(GalsavanMedicationRequests).Concat(GalsavanMedicationStatements).Concat(GalsavanDocumentReferences);
        }

        /// <summary>
        /// Only Observation depends on the profile; its class is chosen by the R4 bundle's helper.
        /// Unknown resource types give null.
        /// </summary>
        protected override Type ResourceClass(string resourceType, string profile)
        {
            switch (resourceType)
            {
                case "Patient": return typeof(R4.GalsavanPatient);
                case "Practitioner": return typeof(GalsavanPractitioner);
                case "PractitionerRole": return typeof(GalsavanPractitionerRole);
                case "Organization": return typeof(GalsavanOrganization);
                case "Coverage": return typeof(GalsavanCoverage);
                case "Composition": return typeof(R4.GalsavanComposition);
                case "AllergyIntolerance": return typeof(GalsavanPatientAllergyIntolerance);
                case "Condition": return typeof(GalsavanPatientCondition);
                case "MedicationRequest": return typeof(GalsavanMedicationRequest);
                case "MedicationStatement": return typeof(GalsavanMedicationStatement);
                case "DocumentReference": return typeof(GalsavanDocumentReference);
                case "Medication": return typeof(GalsavanMedication);
                case "Observation": return R4.GalsavanBundlePvsGalsavan.ObservationClass(profile);
                default: return null;
            }
        }

        /// <summary>
        /// For single-valued properties a later resource of the same type replaces the earlier one.
        /// Practitioners are appended, so arrival order decides which one is issuing and which is
        /// responsible.
        /// </summary>
        protected override void AddResource(GalsavanResource resource)
        {
            switch (resource)
            {
                case R4.GalsavanPatient patient: GalsavanPatient = patient; break;
                case GalsavanPractitioner practitioner: GalsavanPractitioners.Add(practitioner); break;
                case GalsavanPractitionerRole role: GalsavanPractitionerRole = role; break;
                case GalsavanOrganization organization: GalsavanOrganization = organization; break;
                case GalsavanCoverage coverage: GalsavanCoverage = coverage; break;
                case R4.GalsavanComposition composition: GalsavanComposition = composition; break;
                case GalsavanPatientAllergyIntolerance allergy: GalsavanPatientAllergyIntolerances.Add(allergy); break;
                case GalsavanPatientCondition condition: GalsavanPatientConditions.Add(condition); break;
                case GalsavanMedicationRequest request: GalsavanMedicationRequests.Add(request); break;
                case GalsavanMedicationStatement statement: GalsavanMedicationStatements.Add(statement); break;
                case GalsavanDocumentReference reference: GalsavanDocumentReferences.Add(reference); break;
                case GalsavanMedication medication: GalsavanMedications.Add(medication); break;
                // Only observations whose class ObservationClass resolved to one of these five
                // types are kept. Any other resource is ignored.
                case GalsavanObservationWeight weight: GalsavanPatientWeight = weight; break;
                case GalsavanObservationHeight height: GalsavanPatientHeight = height; break;
                case GalsavanObservationCreatinine creatinine: GalsavanPatientCreatinineValue = creatinine; break;
                case GalsavanObservationPregnant pregnant: GalsavanPatientPregnant = pregnant; break;
                case GalsavanObservationBreastFeeding breastFeeding: GalsavanPatientBreastFeeding = breastFeeding; break;
            }
        }
    }
}
