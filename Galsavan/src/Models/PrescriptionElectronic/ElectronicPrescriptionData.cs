using System.Collections.Generic;
using ValbeRia.Fhir.Entities;

namespace Galsavan.Models.PrescriptionElectronic
{
    /// <summary>
    /// E-prescription data handed over by another program as an encrypted JSON file
    /// (see StandaloneDataDecryption); PatientModel turns it into an R4 bundle.
    /// </summary>
    public class ElectronicPrescriptionData
    {
        /// <summary>
        /// All members are plain settable properties so the handed-over data can fill them. Names
        /// are kept as they stand, PatientInsuraceID included; renaming one may change what it is
        /// read from.
        /// </summary>
        public string OrganizationBsnr { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationStreet { get; set; }
        public string OrganizationHouseNumber { get; set; }
        public string OrganizationAddressSuffix { get; set; }
        public string OrganizationZipCode { get; set; }
        public string OrganizationCity { get; set; }
        public string OrganizationCountryCode { get; set; }
        public string OrganizationPhone { get; set; }
        public string OrganizationFax { get; set; }

        public string PractitionerIssuingIdentifier { get; set; }
        public string PractitionerIssuingHumanNameTitle { get; set; }
        public string PractitionerIssuingHumanNameFirstNames { get; set; }
        public string PractitionerIssuingHumanNameLastName { get; set; }
        public string PractitionerIssuingHumanNameSuffix { get; set; }
        public string PractitionerIssuingHumanNamePrefixWord { get; set; }
        public string PractitionerIssuingQualificationJobTitle { get; set; }
        public GalsavanPractitionerQualificationType PractitionerIssuingQualificationType { get; set; }

        public string PractitionerResponsibleIdentifier { get; set; }
        public string PractitionerResponsibleHumanNameTitle { get; set; }
        public string PractitionerResponsibleHumanNameFirstNames { get; set; }
        public string PractitionerResponsibleHumanNameLastName { get; set; }
        public string PractitionerResponsibleHumanNameSuffix { get; set; }
        public string PractitionerResponsibleHumanNamePrefixWord { get; set; }
        public string PractitionerResponsibleQualificationJobTitle { get; set; }
        public GalsavanPractitionerQualificationType PractitionerResponsibleQualificationType { get; set; }

        public string PatientTitle { get; set; }
        /// <summary>
        /// First names are a list, unlike every other name part here.
        /// </summary>
        public List<string> PatientFirstNames { get; set; }
        public string PatientLastName { get; set; }
        public string PatientNameAddition { get; set; }
        public string PatientPrefixWord { get; set; }
        public string PatientStreet { get; set; }
        public string PatientHouseNumber { get; set; }
        public string PatientAddressSuffix { get; set; }
        public string PatientZipCode { get; set; }
        public string PatientCity { get; set; }
        public string PatientCountryCode { get; set; }
        public ValbeRia.Data.PartialDate PatientBirthday { get; set; }
        public string PatientInsuraceID { get; set; }

        /// <summary>
        /// Year and month are separate nullables, so either can be missing on its own.
        /// </summary>
        public int? InsuranceEndYear { get; set; }
        public int? InsuranceEndMonth { get; set; }
        /// <summary>
        /// Null means the payment status was not given.
        /// </summary>
        public bool? PatientPayment { get; set; }
        public string Iknr { get; set; }
        public string IkName { get; set; }
        public string Wop { get; set; }
        public GalsavanCoverageInsuranceProvider InsuranceProvider { get; set; }
        public GalsavanCoverageInsuranceType InsuranceType { get; set; }
        public GalsavanCoveragePersonsSpecialGroup Bpg { get; set; }
        public GalsavanCoverageDmp Dmp { get; set; }

        /// <summary>
        /// Flag of the prescription; -1 means not set.
        /// </summary>
        public GalsavanFlagState Asv { get; set; } = (GalsavanFlagState)(-1);
    }
}
