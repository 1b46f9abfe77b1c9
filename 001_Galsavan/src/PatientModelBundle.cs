using System.Linq;
using GalsavanData.DataService.Entities;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.R4;
using ZalvoVel.Extensions;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace Galsavan
{
    /// <summary>
    /// Builds the patient of a bundle handed over by the practice system (PVS).
    /// </summary>
    public sealed partial class PatientModel
    {
        /// <summary>
        /// Fetches the bundle from the practice system named in the stored settings.
        /// </summary>
        public void SetBundle(string bundleId)
        {
            SetBundle(bundleId, null);
        }

        /// <summary>
        /// False, after telling the user, when the bundle names a call context that is missing or
        /// outside 1 to 12.
        /// </summary>
        private bool CheckBundleInformation()
        {
            var fhirData = BundleData?.Data as GalsavanBundlePvsGalsavan;
            if (fhirData?.Identifier == null || fhirData.FhirCallContext() != FhirStartUpContext.Unknown_None)
                return true;

            var context = fhirData.GalsavanComposition?.FhirStartUpContext;
            Dialog.Error((context.IsNullOrEmpty() ? "Der Aufrufkontext ist nicht definiert." : "Der Aufrufkontext " + context + " ist ungültig. Es dürfen nur Werte von 1 bis 12 übergeben werden.")
                + " Bitte kontaktieren Sie Ihren PVS-Hersteller oder unseren Support per E-Mail an support@" + App.ProductName + ".example");
            return false;
        }

        private Patient NewPatientFromBundle(GalsavanBundlePvsGalsavan fhirData, out string requiredBsnr, out string requiredLanr)
        {
            var patient = NewPatient(fhirData.GalsavanPatient, fhirData.GalsavanPatientWeight, fhirData.GalsavanPatientHeight, fhirData.GalsavanPatientCreatinineValue,
                fhirData.GalsavanPatientPregnant, fhirData.GalsavanPatientBreastFeeding, fhirData.Allergies, fhirData.IcdCodes, fhirData.Asv);
            patient.InsuranceID = fhirData.InsuranceProvider != GalsavanCoverageInsuranceProvider.SKT ? fhirData.PatientInsuraceID : fhirData.SKTAdditionalInformation ?? fhirData.PatientInsuraceID;
            patient.InsuranceEndYear = fhirData.InsuranceEndYear;
            patient.InsuranceEndMonth = fhirData.InsuranceEndMonth;
            patient.PatientPayment = fhirData.PatientPayment;
            patient.Iknr = fhirData.Iknr;
            patient.AlternativeIknr = fhirData.AlternativeIknr;
            patient.PatientWithoutIknr = fhirData.PatientWithoutIknr;
            patient.Wop = fhirData.Wop;
            patient.InsuranceProvider = (PatientInsuranceProvider)(int)fhirData.InsuranceProvider;
            patient.InsuranceType = (PatientInsuranceType)(int)fhirData.InsuranceType;
            patient.Bpg = (PatientBpg)(int)fhirData.Bpg;
            patient.Dmp = (PatientDmp)(int)fhirData.Dmp;
            return CompletePatientFromBundle(patient, fhirData.IkName, fhirData.Bsnr, fhirData.Lanr, out requiredBsnr, out requiredLanr);
        }

        private Patient NewPatientFromBundle(Stu3.GalsavanBundlePvsGalsavan fhirData, out string requiredBsnr, out string requiredLanr)
        {
            var flagState = fhirData.GalsavanPractitionerRole?.FlagState ?? fhirData.GalsavanComposition?.FlagState ?? GalsavanFlagState.None;
            var patient = NewPatient(fhirData.GalsavanPatient, fhirData.GalsavanPatientWeight, fhirData.GalsavanPatientHeight, fhirData.GalsavanPatientCreatinineValue,
                fhirData.GalsavanPatientPregnant, fhirData.GalsavanPatientBreastFeeding,
                fhirData.GalsavanPatientAllergyIntolerances.Count == 0 ? null : fhirData.GalsavanPatientAllergyIntolerances.Select(allergy => allergy.Description).ToArray(),
                fhirData.GalsavanPatientConditions.Count == 0 ? null : fhirData.GalsavanPatientConditions.Select(condition => condition.Icd10Code).ToArray(), flagState);
            var coverage = fhirData.GalsavanCoverage;
            if (coverage != null)
            {
                // The electronic health card ID takes priority over the plain insurance ID.
                patient.InsuranceID = coverage.ElectronicHealthCardId.IsNullOrEmpty() ? coverage.InsuranceID ?? patient.InsuranceID : coverage.ElectronicHealthCardId;
                patient.InsuranceEndYear = coverage.InsuranceEndYear;
                patient.InsuranceEndMonth = coverage.InsuranceEndMonth;
                patient.PatientPayment = coverage.CoPaymentState == GalsavanCoverageCoPaymentState.Payment;
                patient.Iknr = coverage.PayorIdentifierValue;
                patient.PatientWithoutIknr = coverage.PatientWithoutPayorIdentifierValue;
                patient.Wop = coverage.Wop == GalsavanCoverageWop.NotSet ? null : ((int)coverage.Wop).ToString("00");
                patient.InsuranceProvider = (PatientInsuranceProvider)(int)coverage.CostUnitType;
                patient.InsuranceType = (PatientInsuranceType)(int)coverage.InsuranceType;
                patient.Bpg = (PatientBpg)(int)coverage.PersonsSpecialGroup;
                patient.Dmp = (PatientDmp)(int)coverage.Dmp;
            }
            var practitioner = fhirData.GalsavanPractitionerIssuing ?? fhirData.GalsavanPractitionerResponsible;
            return CompletePatientFromBundle(patient, coverage?.PayorDisplayName, fhirData.GalsavanOrganization?.OrganizationIdentifier, practitioner?.Lanr, out requiredBsnr, out requiredLanr);
        }

        private static Patient NewPatient(GalsavanPatient fhirPatient, GalsavanObservationWeight weight, GalsavanObservationHeight height, GalsavanObservationCreatinine creatinine,
            GalsavanObservationPregnant pregnant, GalsavanObservationBreastFeeding breastFeeding, string[] allergies, string[] icdCodes, GalsavanFlagState flagState)
        {
            return new Patient
            {
                Identifier = fhirPatient?.Identifier,
                FirstName = fhirPatient?.HumanName?.FirstNames == null ? null : string.Join(" ", fhirPatient.HumanName.FirstNames.Where(name => !name.IsNullOrEmpty())),
                LastName = fhirPatient?.HumanName?.LastName,
                Title = fhirPatient?.HumanName?.Title,
                PrefixWord = fhirPatient?.HumanName?.PrefixWord,
                NameSuffix = fhirPatient?.HumanName?.NameAddition,
                Birthday = fhirPatient?.Birthday ?? new ValbeRia.Data.PartialDate(),
                Gender = fhirPatient == null ? PatientGender.None : fhirPatient.Gender switch
                {
                    GalsavanPatientGender.Male => PatientGender.Male,
                    GalsavanPatientGender.Female => PatientGender.Female,
                    GalsavanPatientGender.Diverse => PatientGender.Diverse,
                    GalsavanPatientGender.Undefined => PatientGender.Undefined,
                    _ => PatientGender.Unknown
                },
                Street = fhirPatient?.Address == null ? null : string.Join(" ", new[] { fhirPatient.Address.Street, fhirPatient.Address.HouseNumber }.Where(part => !part.IsNullOrEmpty())),
                AddressSuffix = fhirPatient?.Address?.AddressSuffix,
                CountryCode = fhirPatient?.Address?.CountryCode,
                ZipCode = fhirPatient?.Address?.ZipCode,
                City = fhirPatient?.Address?.City,
                HaevgContractId = fhirPatient?.HaevgContractId?.ToUpper(),
                InsuranceID = fhirPatient?.InsuraceID,
                IdentifierType = fhirPatient?.IdentifierType ?? GalsavanIdentifierType.Kvid,
                // Grams are given in kilograms and metres in centimetres.
                Weight = weight?.Value is decimal w ? (weight.Unit == GalsavanObservationWeightUnit.Gram ? w / 1000 : w) : null,
                Height = height?.Value is decimal h ? (int)(height.Unit == GalsavanObservationHeightUnit.Meter ? h * 100 : h) : null,
                Creatinine = creatinine?.Value,
                Pregnant = pregnant?.Value,
                BreastFeeding = breastFeeding?.Value,
                Allergies = allergies,
                IcdCodes = icdCodes,
                Asv = flagState switch
                {
                    GalsavanFlagState.Asv => PatientAsv.Asv,
                    GalsavanFlagState.DischargeManagement => PatientAsv.DischargeManagement,
                    GalsavanFlagState.Tss => PatientAsv.Tss,
                    GalsavanFlagState.SubstitutePrescription => PatientAsv.SubstitutePrescription,
                    GalsavanFlagState.AsvSubstitutePrescription => PatientAsv.AsvSubstitutePrescription,
                    GalsavanFlagState.DischargeManagementSubstitutePrescription => PatientAsv.DischargeManagementSubstitutePrescription,
                    GalsavanFlagState.TssSubstitutePrescription => PatientAsv.TssSubstitutePrescription,
                    _ => PatientAsv.None
                }
            };
        }

        /// <summary>
        /// Selects the insurer of the patient's IKNR (a custom one when the catalogue has none),
        /// keeps the bundle's BSNR and LANR, and names those unknown to the practice's users (null
        /// when not required).
        /// </summary>
        private Patient CompletePatientFromBundle(Patient patient, string ikName, string bsnr, string lanr, out string requiredBsnr, out string requiredLanr)
        {
            patient.Wellform();

            var insuranceCompanyGroup = InsuranceCompanyGroups.FirstOrDefault(group => group.InsuranceCompanies.Any(company => company.Iknr == patient.Iknr));
            if (insuranceCompanyGroup == null && !ikName.IsNullOrEmpty() && !patient.Iknr.IsNullOrEmpty())
            {
                insuranceCompanyGroup = new GalsavanInsuranceCompanyGroup
                {
                    Name = ikName,
                    InsuranceCompanies = new GalsavanInsuranceCompanyCollection { new GalsavanInsuranceCompany { Iknr = patient.Iknr, Name = ikName } },
                    IsCustomInsuranceCompany = true
                };
                InsuranceCompanyGroups.Add(insuranceCompanyGroup);
            }
            if (insuranceCompanyGroup != null)
                SelectedInsuranceCompanyGroup = insuranceCompanyGroup;
            patient.InsuranceCompanyName = SelectedInsuranceCompanyGroup?.Name;

            BundleBsnr = bsnr.IsNullOrEmpty() ? null : bsnr;
            BundleLanr = lanr.IsNullOrEmpty() ? null : lanr;

            // Required are the BSNR and LANR that no user of the practice has yet.
            var users = Singletons.Session.UserManagementClient.GetUsers();
            requiredBsnr = BundleBsnr == null || users.Any(user => user.BusinessUnits?.Any(businessUnit => businessUnit.Bsnr == BundleBsnr) == true) ? null : BundleBsnr;
            requiredLanr = BundleLanr == null || users.Any(user => user.Lanrs.Contains(BundleLanr)) ? null : BundleLanr;
            return patient;
        }
    }
}
