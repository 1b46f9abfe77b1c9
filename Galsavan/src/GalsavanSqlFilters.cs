using System.Linq;
using GalsavanData.DataService.Entities;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.R4;
using ZalvoVel.Extensions;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace Galsavan
{
    /// <summary>
    /// Builds the patient of a bundle handed over by the practice system (PVS) from the bundle and
    /// the patient that the data service read from it. It works on the program's Patient, so it
    /// stands in the program, not in GalsavanData.
    /// </summary>
    public static class GalsavanSqlFilters
    {
        /// <summary>
        /// The patient of an R4 bundle; requiredBsnr and requiredLanr name the bundle's BSNR and
        /// LANR that no user of the practice has (null when not required). The coverage is the
        /// pharmacy's (null elsewhere).
        /// </summary>
        public static Patient NewPatientsFilterFromFhirR4Data(GalsavanDataPatient dataPatient, GalsavanBundlePvsGalsavan fhirData, CareCoverage coverage, out string requiredBsnr, out string requiredLanr)
        {
            var patient = NewPatient(fhirData.GalsavanPatient, fhirData.GalsavanPatientWeight, fhirData.GalsavanPatientHeight, fhirData.GalsavanPatientCreatinineValue,
                fhirData.GalsavanPatientPregnant, fhirData.GalsavanPatientBreastFeeding, fhirData.Allergies, fhirData.IcdCodes, fhirData.Asv);
            // For SKT the additional information replaces the insurance ID when present.
            patient.InsuranceID = fhirData.InsuranceProvider != GalsavanCoverageInsuranceProvider.SKT ? fhirData.PatientInsuraceID : fhirData.SKTAdditionalInformation ?? fhirData.PatientInsuraceID;
            patient.InsuranceEndYear = fhirData.InsuranceEndYear;
            patient.InsuranceEndMonth = fhirData.InsuranceEndMonth;
            patient.PatientPayment = fhirData.PatientPayment;
            patient.Iknr = fhirData.Iknr;
            patient.AlternativeIknr = fhirData.AlternativeIknr;
            patient.PatientWithoutIknr = fhirData.PatientWithoutIknr;
            patient.Wop = fhirData.Wop;
            patient.InsuranceProvider = PatientModel.ToGalsavan(fhirData.InsuranceProvider);
            patient.InsuranceType = PatientModel.ToGalsavan(fhirData.InsuranceType);
            patient.Bpg = PatientModel.ToGalsavan(fhirData.Bpg);
            patient.Dmp = PatientModel.ToGalsavan(fhirData.Dmp);
            return CompletePatient(patient, dataPatient, fhirData.IkName, fhirData.Bsnr, fhirData.Lanr, out requiredBsnr, out requiredLanr);
        }

        /// <summary>
        /// The patient of an STU3 bundle, as NewPatientsFilterFromFhirR4Data.
        /// </summary>
        public static Patient NewPatientsFilterFromFhirStu3Data(GalsavanDataPatient dataPatient, Stu3.GalsavanBundlePvsGalsavan fhirData, CareCoverage coverage, out string requiredBsnr, out string requiredLanr)
        {
            // The ASV flag comes from the practitioner role, else from the composition, else None.
            var flagState = fhirData.GalsavanPractitionerRole?.FlagState ?? fhirData.GalsavanComposition?.FlagState ?? GalsavanFlagState.None;
            // An empty allergy or condition list is passed as null, not as an empty array.
            var patient = NewPatient(fhirData.GalsavanPatient, fhirData.GalsavanPatientWeight, fhirData.GalsavanPatientHeight, fhirData.GalsavanPatientCreatinineValue,
                fhirData.GalsavanPatientPregnant, fhirData.GalsavanPatientBreastFeeding,
                fhirData.GalsavanPatientAllergyIntolerances.Count == 0 ? null : fhirData.GalsavanPatientAllergyIntolerances.Select(allergy => allergy.Description).ToArray(),
                fhirData.GalsavanPatientConditions.Count == 0 ? null : fhirData.GalsavanPatientConditions.Select(condition => condition.Icd10Code).ToArray(), flagState);
            var galsavanCoverage = fhirData.GalsavanCoverage;
            // Without a coverage the insurance fields keep what NewPatient set.
            if (galsavanCoverage != null)
            {
                // The electronic health card ID takes priority over the plain insurance ID.
                patient.InsuranceID = galsavanCoverage.ElectronicHealthCardId.IsNullOrEmpty() ? galsavanCoverage.InsuranceID ?? patient.InsuranceID : galsavanCoverage.ElectronicHealthCardId;
                patient.InsuranceEndYear = galsavanCoverage.InsuranceEndYear;
                patient.InsuranceEndMonth = galsavanCoverage.InsuranceEndMonth;
                // Only the Payment state counts as paying; every other state gives false.
                patient.PatientPayment = galsavanCoverage.CoPaymentState == GalsavanCoverageCoPaymentState.Payment;
                patient.Iknr = galsavanCoverage.PayorIdentifierValue;
                patient.PatientWithoutIknr = galsavanCoverage.PatientWithoutPayorIdentifierValue;
                // Two digits, e.g. 3 becomes "03"; NotSet gives null.
                patient.Wop = galsavanCoverage.Wop == GalsavanCoverageWop.NotSet ? null : ((int)galsavanCoverage.Wop).ToString("00");
                patient.InsuranceProvider = PatientModel.ToGalsavan(galsavanCoverage.CostUnitType);
                patient.InsuranceType = PatientModel.ToGalsavan(galsavanCoverage.InsuranceType);
                patient.Bpg = PatientModel.ToGalsavan(galsavanCoverage.PersonsSpecialGroup);
                patient.Dmp = PatientModel.ToGalsavan(galsavanCoverage.Dmp);
            }
            // The issuing practitioner takes priority over the responsible one.
            var practitioner = fhirData.GalsavanPractitionerIssuing ?? fhirData.GalsavanPractitionerResponsible;
            return CompletePatient(patient, dataPatient, galsavanCoverage?.PayorDisplayName, fhirData.GalsavanOrganization?.OrganizationIdentifier, practitioner?.Lanr, out requiredBsnr, out requiredLanr);
        }

        private static Patient NewPatient(GalsavanPatient fhirPatient, GalsavanObservationWeight weight, GalsavanObservationHeight height, GalsavanObservationCreatinine creatinine,
            GalsavanObservationPregnant pregnant, GalsavanObservationBreastFeeding breastFeeding, string[] allergies, string[] icdCodes, GalsavanFlagState flagState)
        {
            // Empty first names are dropped, e.g. "A", "", "B" gives "A B"; blank street or house
            // number parts are dropped in the same way. A missing birthday gives an empty
            // PartialDate, never null. A height in metres is cut to whole centimetres, e.g. 1.755
            // m gives 175.
            return new Patient
            {
                Identifier = fhirPatient?.Identifier,
                FirstName = fhirPatient?.HumanName?.FirstNames == null ? null : string.Join(" ", fhirPatient.HumanName.FirstNames.Where(name => !name.IsNullOrEmpty())),
                LastName = fhirPatient?.HumanName?.LastName,
                Title = fhirPatient?.HumanName?.Title,
                PrefixWord = fhirPatient?.HumanName?.PrefixWord,
                NameSuffix = fhirPatient?.HumanName?.NameAddition,
                Birthday = fhirPatient?.Birthday ?? new ValbeRia.Data.PartialDate(),
                Gender = fhirPatient == null ? PatientGender.None : PatientModel.MapToGalsavan(fhirPatient.Gender),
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
                Asv = PatientModel.ToGalsavan(flagState)
            };
        }

        /// <summary>
        /// Takes the insurer's name from the data service (the bundle's own name when its catalogue
        /// has none) and names the BSNR and LANR that no user of the practice has yet.
        /// </summary>
        private static Patient CompletePatient(Patient patient, GalsavanDataPatient dataPatient, string ikName, string bsnr, string lanr, out string requiredBsnr, out string requiredLanr)
        {
            patient.Wellform();
            // The data service's name wins. A blank bundle name becomes null.
            patient.InsuranceCompanyName = dataPatient?.InsuranceCompanyName ?? ikName.ToNullIfEmptyOrWhiteSpace();

            // The users are fetched again on every call.
            var users = Singletons.Session.UserManagementClient.GetUsers();
            // A BSNR is required only when it is not empty and no user has a business unit with
            // it.
            requiredBsnr = bsnr.IsNullOrEmpty() || users.Any(user => user.BusinessUnits?.Any(businessUnit => businessUnit.Bsnr == bsnr) == true) ? null : bsnr;
            requiredLanr = lanr.IsNullOrEmpty() || users.Any(user => user.Lanrs.Contains(lanr)) ? null : lanr;
            return patient;
        }
    }
}
