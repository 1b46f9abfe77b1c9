using System;
using System.Linq;
using GalsavanData.Ti.Enums;
using ValbeRia.Fhir.Entities;
using R4 = ValbeRia.Fhir.Entities.R4;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace GalsavanData.Fhir
{
    /// <summary>
    /// One view of the bundle the practice system (PVS) sent, whether it came as R4 or STU3: the
    /// practice, the issuing and the responsible practitioner and the insurance period, as the
    /// e-prescription stamp and the TI documents need them. Setting one bundle clears the other.
    /// </summary>
    public class GalsavanBaseBundlePvsGalsavan
    {
        /// <summary>
        /// The setters keep at most one of the two fields set; both may be null.
        /// </summary>
        private R4.GalsavanBundlePvsGalsavan _R4GalsavanBundlePvsGalsavan;
        private Stu3.GalsavanBundlePvsGalsavan _Stu3GalsavanBundlePvsGalsavan;

        public R4.GalsavanBundlePvsGalsavan R4GalsavanBundlePvsGalsavan
        {
            get => _R4GalsavanBundlePvsGalsavan;
            set
            {
                // Clearing the other bundle keeps the ?? chains below from mixing fields of an R4
                // and an STU3 bundle.
                _R4GalsavanBundlePvsGalsavan = value;
                _Stu3GalsavanBundlePvsGalsavan = null;
            }
        }

        public Stu3.GalsavanBundlePvsGalsavan Stu3GalsavanBundlePvsGalsavan
        {
            get => _Stu3GalsavanBundlePvsGalsavan;
            set
            {
                _Stu3GalsavanBundlePvsGalsavan = value;
                _R4GalsavanBundlePvsGalsavan = null;
            }
        }

        /// <summary>
        /// True when neither bundle is set or the one that is set is empty.
        /// </summary>
        public bool IsEmpty => (R4GalsavanBundlePvsGalsavan?.IsEmpty ?? true) && (Stu3GalsavanBundlePvsGalsavan?.IsEmpty ?? true);

        /// <summary>
        /// Both bundle versions expose the same R4 entity classes. Because the setters keep only
        /// one bundle set, at most one side of the ?? can answer.
        /// </summary>
        private R4.GalsavanOrganization Organization => R4GalsavanBundlePvsGalsavan?.GalsavanOrganization ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanOrganization;

        private R4.GalsavanPractitioner PractitionerIssuing => R4GalsavanBundlePvsGalsavan?.GalsavanPractitionerIssuing ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanPractitionerIssuing;

        private R4.GalsavanPractitioner PractitionerResponsible => R4GalsavanBundlePvsGalsavan?.GalsavanPractitionerResponsible ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanPractitionerResponsible;

        public string OrganizationName => Organization?.Name;
        public string OrganzationIdentifier => Organization?.OrganizationIdentifier;
        /// <summary>
        /// Always Bsnr, whatever identifier the bundle carries.
        /// </summary>
        public TiOrganizationIdentifierType OrganzationIdentifierType => TiOrganizationIdentifierType.Bsnr;
        public string OrganizationStreet => Organization?.Address?.Street;
        public string OrganizationHouseNumber => Organization?.Address?.HouseNumber;
        public string OrganizationAddressSuffix => Organization?.Address?.AddressSuffix;
        public string OrganizationZipCode => Organization?.Address?.ZipCode;
        public string OrganizationCity => Organization?.Address?.City;
        public string OrganizationCountryCode => Organization?.Address?.CountryCode;
        public string OrganizationPhone => Organization?.Phone;
        public string OrganizationFax => Organization?.Fax;

        public string PractitionerIssuingHumanNameTitle => PractitionerIssuing?.HumanName?.Title;
        public string PractitionerIssuingHumanNameFirstNames => FirstNames(PractitionerIssuing);
        public string PractitionerIssuingHumanNameLastName => PractitionerIssuing?.HumanName?.LastName;
        public string PractitionerIssuingHumanNameSuffix => PractitionerIssuing?.HumanName?.NameAddition;
        public string PractitionerIssuingHumanNamePrefixWord => PractitionerIssuing?.HumanName?.PrefixWord;
        public string PractitionerIssuingIdentifier => PractitionerIssuing?.Lanr;
        /// <summary>
        /// Without a practitioner these fall back to ANR and Unspecified. So, unlike the name
        /// fields, they are never null.
        /// </summary>
        public GalsavanPractitionerIdentifierType PractitionerIssuingIdentifierType => PractitionerIssuing?.IdentifierType ?? GalsavanPractitionerIdentifierType.ANR;
        public GalsavanPractitionerQualificationType PractitionerIssuingQualificationType => PractitionerIssuing?.QualificationType ?? GalsavanPractitionerQualificationType.Unspecified;
        public string PractitionerIssuingQualificationJobTitle => PractitionerIssuing?.QualificationJobTitle;
        public string PractitionerIssuingQualificationASVTeamNumber => PractitionerIssuing?.QualificationASVTeamNumber;

        /// <summary>
        /// The responsible practitioner is optional. This is false both when it is missing and when
        /// it is present but empty.
        /// </summary>
        public bool HasPractitionerResponsible => PractitionerResponsible != null && !PractitionerResponsible.IsEmpty;
        public string PractitionerResponsibleHumanNameTitle => PractitionerResponsible?.HumanName?.Title;
        public string PractitionerResponsibleHumanNameFirstNames => FirstNames(PractitionerResponsible);
        public string PractitionerResponsibleHumanNameLastName => PractitionerResponsible?.HumanName?.LastName;
        public string PractitionerResponsibleHumanNameSuffix => PractitionerResponsible?.HumanName?.NameAddition;
        public string PractitionerResponsibleHumanNamePrefixWord => PractitionerResponsible?.HumanName?.PrefixWord;
        public string PractitionerResponsibleIdentifier => PractitionerResponsible?.Lanr;
        public GalsavanPractitionerIdentifierType PractitionerResponsibleIdentifierType => PractitionerResponsible?.IdentifierType ?? GalsavanPractitionerIdentifierType.ANR;
        public GalsavanPractitionerQualificationType PractitionerResponsibleQualificationType => PractitionerResponsible?.QualificationType ?? GalsavanPractitionerQualificationType.Unspecified;
        public string PractitionerResponsibleQualificationJobTitle => PractitionerResponsible?.QualificationJobTitle;
        public string PractitionerResponsibleQualificationASVTeamNumber => PractitionerResponsible?.QualificationASVTeamNumber;

        /// <summary>
        /// R4 bundles name the insurer through IkName, STU3 bundles through the payor's display
        /// name.
        /// </summary>
        public string InsuranceCompanyName => R4GalsavanBundlePvsGalsavan?.GalsavanCoverage?.IkName ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanCoverage?.PayorDisplayName;

        /// <summary>
        /// The R4 start date sits inside ReferenceDate, while STU3 holds it directly.
        /// </summary>
        public DateTime? InsuranceStartDate => R4GalsavanBundlePvsGalsavan?.GalsavanCoverage?.InsuranceStartDate?.ReferenceDate ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanCoverage?.InsuranceStartDate;

        /// <summary>
        /// The card's validity ends with the last day of the given month (of December without a
        /// month).
        /// </summary>
        public DateTime? InsuranceEndDate
        {
            get
            {
                var end = R4GalsavanBundlePvsGalsavan?.GalsavanCoverage?.InsuranceEndDate;
                var year = end?.Year ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanCoverage?.InsuranceEndYear;
                // A year without a month ends on 31 December, and February of a leap year ends on
                // day 29.
                var month = end?.Month ?? Stu3GalsavanBundlePvsGalsavan?.GalsavanCoverage?.InsuranceEndMonth ?? 12;
                // Checks the ranges the DateTime constructor would otherwise reject with
                // ArgumentOutOfRangeException. Null stands for "no usable end".
                if (year == null || year < 1 || year > 9999 || month < 1 || month > 12)
                {
                    return null;
                }
                return new DateTime(year.Value, month, DateTime.DaysInMonth(year.Value, month));
            }
        }

        private static string FirstNames(R4.GalsavanPractitioner practitioner)
        {
            // Null and empty first names are dropped and the rest joined with single spaces. With
            // none left the result is null rather than an empty string.
            var names = practitioner?.HumanName?.FirstNames?.Where(name => !string.IsNullOrEmpty(name)).ToList();
            return names == null || names.Count == 0 ? null : string.Join(" ", names);
        }
    }
}
