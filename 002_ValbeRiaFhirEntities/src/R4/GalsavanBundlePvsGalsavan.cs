using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Data;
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

        [JsonIgnore]
        public GalsavanPractitioner GalsavanPractitionerIssuing => GalsavanPractitioners.ElementAtOrDefault(0);

        [JsonIgnore]
        public GalsavanPractitioner GalsavanPractitionerResponsible => GalsavanPractitioners.ElementAtOrDefault(1);

        [JsonIgnore]
        public IEnumerable<GalsavanMedicationBase> GalsavanMedications => GalsavanMedicationPZNs.Cast<GalsavanMedicationBase>().Concat(GalsavanMedicationFreeTexts);

        [JsonIgnore]
        public GalsavanCoverage Coverage => GalsavanCoverage;

        [JsonIgnore]
        public GalsavanComposition StartUpContext => GalsavanComposition;

        [JsonIgnore]
        public override bool IsEmpty => GalsavanPatient == null && GalsavanPractitioners.Count == 0 && GalsavanOrganization == null && GalsavanCoverage == null && GalsavanComposition == null;

        [JsonIgnore]
        public bool IsStartUpContextElectronicCancellation => GalsavanComposition?.FhirStartUpContext == GalsavanComposition.StartUpContextElectronicCancellation;

        /// <summary>
        /// The call context of the composition; Unknown_None when missing or not 1 to 12.
        /// </summary>
        public FhirStartUpContext FhirCallContext()
        {
            return int.TryParse(GalsavanComposition?.FhirStartUpContext, out int value) && value >= 1 && value <= 12 ? (FhirStartUpContext)value : FhirStartUpContext.Unknown_None;
        }

        #region Flat view of the patient data

        [JsonIgnore] public string Bsnr => GalsavanOrganization?.OrganizationIdentifier;
        [JsonIgnore] public string Lanr => (GalsavanPractitionerIssuing ?? GalsavanPractitionerResponsible)?.Lanr;
        [JsonIgnore] public string PatientIdentifier => GalsavanPatient?.Identifier;
        [JsonIgnore] public string PatientFirstName => GalsavanPatient?.HumanName?.FirstNames == null ? null : string.Join(" ", GalsavanPatient.HumanName.FirstNames.Where(n => !string.IsNullOrEmpty(n)));
        [JsonIgnore] public string PatientLastName => GalsavanPatient?.HumanName?.LastName;
        [JsonIgnore] public string PatientTitle => GalsavanPatient?.HumanName?.Title;
        [JsonIgnore] public string PatientPrefixWord => GalsavanPatient?.HumanName?.PrefixWord;
        [JsonIgnore] public string PatientNameAddition => GalsavanPatient?.HumanName?.NameAddition;
        [JsonIgnore] public PartialDate PatientBirthday => GalsavanPatient?.Birthday;
        [JsonIgnore] public GalsavanPatientGender PatientGender => GalsavanPatient?.Gender ?? GalsavanPatientGender.Unknown;
        [JsonIgnore] public string PatientStreet => GalsavanPatient?.Address == null ? null : string.Join(" ", new[] { GalsavanPatient.Address.Street, GalsavanPatient.Address.HouseNumber }.Where(s => !string.IsNullOrEmpty(s)));
        [JsonIgnore] public string PatientAddressSuffix => GalsavanPatient?.Address?.AddressSuffix;
        [JsonIgnore] public string PatientZipCode => GalsavanPatient?.Address?.ZipCode;
        [JsonIgnore] public string PatientCity => GalsavanPatient?.Address?.City;
        [JsonIgnore] public string PatientCountryCode => GalsavanPatient?.Address?.CountryCode;
        [JsonIgnore] public string PatientHaevgContractId => GalsavanPatient?.HaevgContractId;
        [JsonIgnore] public string PatientInsuraceID => GalsavanPatient?.InsuraceID;
        [JsonIgnore] public GalsavanIdentifierType IdentifierType => GalsavanPatient?.IdentifierType ?? GalsavanIdentifierType.Kvid;
        [JsonIgnore] public string Iknr => GalsavanCoverage?.Iknr;
        [JsonIgnore] public string AlternativeIknr => GalsavanCoverage?.AlternativeIknr;
        [JsonIgnore] public bool PatientWithoutIknr => GalsavanCoverage != null && string.IsNullOrEmpty(GalsavanCoverage.Iknr);
        [JsonIgnore] public string IkName => GalsavanCoverage?.IkName;
        [JsonIgnore] public string Wop => GalsavanCoverage?.Wop;
        [JsonIgnore] public bool? PatientPayment => GalsavanCoverage?.PatientPayment;
        [JsonIgnore] public int? InsuranceEndYear => GalsavanCoverage?.InsuranceEndDate?.Year;
        [JsonIgnore] public int? InsuranceEndMonth => GalsavanCoverage?.InsuranceEndDate?.Month;
        [JsonIgnore] public GalsavanCoverageInsuranceProvider InsuranceProvider => GalsavanCoverage?.InsuranceProvider ?? GalsavanCoverageInsuranceProvider.None;
        [JsonIgnore] public GalsavanCoverageInsuranceType InsuranceType => GalsavanCoverage?.InsuranceType ?? GalsavanCoverageInsuranceType.None;
        [JsonIgnore] public GalsavanCoveragePersonsSpecialGroup Bpg => GalsavanCoverage?.Bpg ?? GalsavanCoveragePersonsSpecialGroup.None;
        [JsonIgnore] public GalsavanCoverageDmp Dmp => GalsavanCoverage?.Dmp ?? GalsavanCoverageDmp.NotInformed;
        [JsonIgnore] public string SKTAdditionalInformation => GalsavanCoverage?.SKTAdditionalInformation;
        [JsonIgnore] public GalsavanFlagState Asv => GalsavanPractitionerRole?.FlagState ?? GalsavanComposition?.FlagState ?? GalsavanFlagState.None;
        [JsonIgnore] public decimal? Weight => GalsavanPatientWeight?.Value is decimal w ? (GalsavanPatientWeight.Unit == GalsavanObservationWeightUnit.Gram ? w / 1000 : w) : null;
        [JsonIgnore] public decimal? Height => GalsavanPatientHeight?.Value is decimal h ? (GalsavanPatientHeight.Unit == GalsavanObservationHeightUnit.Meter ? h * 100 : h) : null;
        [JsonIgnore] public decimal? CreatinineValue => GalsavanPatientCreatinineValue?.Value;
        [JsonIgnore] public bool? Pregnant => GalsavanPatientPregnant?.Value;
        [JsonIgnore] public bool? BreastFeeding => GalsavanPatientBreastFeeding?.Value;
        [JsonIgnore] public string[] Allergies => GalsavanPatientAllergyIntolerances.Count == 0 ? null : GalsavanPatientAllergyIntolerances.Select(a => a.Description).ToArray();
        [JsonIgnore] public string[] IcdCodes => GalsavanPatientConditions.Count == 0 ? null : GalsavanPatientConditions.Select(c => c.Icd10Code).ToArray();

        /// <summary>
        /// Stamp text of the practice: practitioner, practice, address, phone, BSNR and LANR lines.
        /// </summary>
        [JsonIgnore]
        public string DoctorStamp
        {
            get
            {
                var practitioner = GalsavanPractitionerIssuing ?? GalsavanPractitionerResponsible;
                var name = practitioner?.HumanName;
                var address = GalsavanOrganization?.Address;
                var lines = new[]
                {
                    name == null ? null : string.Join(" ", new[] { name.Title }.Concat(name.FirstNames ?? new ObservableCollection<string>()).Concat(new[] { name.PrefixWord, name.LastName }).Where(s => !string.IsNullOrEmpty(s))),
                    practitioner?.QualificationJobTitle,
                    GalsavanOrganization?.Name,
                    address == null ? null : string.Join(" ", new[] { address.Street, address.HouseNumber }.Where(s => !string.IsNullOrEmpty(s))),
                    address == null ? null : string.Join(" ", new[] { address.ZipCode, address.City }.Where(s => !string.IsNullOrEmpty(s))),
                    GalsavanOrganization?.Phone == null ? null : "Tel. " + GalsavanOrganization.Phone,
                    Bsnr == null ? null : "BSNR " + Bsnr,
                    Lanr == null ? null : "LANR " + Lanr
                };
                var text = string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
                return text.Length == 0 ? null : text;
            }
        }

        #endregion

        protected override IEnumerable<GalsavanResource> GetResources()
        {
            return new GalsavanResource[] { GalsavanComposition, GalsavanPatient }
                .Concat(GalsavanPractitioners)
                .Concat(new GalsavanResource[] { GalsavanPractitionerRole, GalsavanOrganization, GalsavanCoverage, GalsavanPatientWeight, GalsavanPatientHeight, GalsavanPatientCreatinineValue, GalsavanPatientPregnant, GalsavanPatientBreastFeeding })
                .Concat(GalsavanPatientAllergyIntolerances).Concat(GalsavanPatientConditions)
                .Concat(GalsavanMedicationPZNs).Concat(GalsavanMedicationFreeTexts).Concat(GalsavanMedicationDigas)
                .Concat(GalsavanMedicationRequests).Concat(GalsavanMedicationStatements).Concat(GalsavanDocumentReferences);
        }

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
                case "Medication":
                    return profile == new GalsavanMedicationFreeText().Profile ? typeof(GalsavanMedicationFreeText)
                        : profile == new GalsavanMedicationDiga().Profile ? typeof(GalsavanMedicationDiga)
                        : typeof(GalsavanMedicationPZN);
                case "Observation":
                    return profile == new GalsavanObservationWeight().Profile ? typeof(GalsavanObservationWeight)
                        : profile == new GalsavanObservationHeight().Profile ? typeof(GalsavanObservationHeight)
                        : profile == new GalsavanObservationCreatinine().Profile ? typeof(GalsavanObservationCreatinine)
                        : profile == new GalsavanObservationPregnant().Profile ? typeof(GalsavanObservationPregnant)
                        : profile == new GalsavanObservationBreastFeeding().Profile ? typeof(GalsavanObservationBreastFeeding)
                        : null;
                default: return null;
            }
        }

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

        public static GalsavanBundlePvsGalsavan FromJson(string json) => FromJson<GalsavanBundlePvsGalsavan>(json);
    }
}
