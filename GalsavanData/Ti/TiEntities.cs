using System;
using System.Collections.Generic;
using GalsavanData.Ti.Enums;

namespace GalsavanData.Ti.Entities
{
    // Plain transfer objects exchanged as JSON with the easyTI connector service.

    public class TiCardInfo
    {
        /// <summary>
        /// This is the value the client puts, escaped, into the card paths.
        /// </summary>
        public string CardHandle { get; set; }
        public TiCardType CardType { get; set; }
        public string Iccsn { get; set; }
        public string TelematikId { get; set; }
        public string CardHolderName { get; set; }
        /// <summary>
        /// Null when easyTI reports no expiry date.
        /// </summary>
        public DateTime? CertificateExpirationDate { get; set; }
        public TiCardPinStatus PinStatus { get; set; }
    }

    public class TiCardPinStatus
    {
        public TiPinStatus Status { get; set; }
    }

    public class TiComfortSignatureStatus
    {
        public bool Active { get; set; }
    }

    public class TiVpnTiStatus
    {
        public string ConnectionStatus { get; set; }
    }

    public class TiConnector
    {
        public string Name { get; set; }
        public TiVpnTiStatus VpnTiStatus { get; set; }
    }

    public class TiConnectorStatus
    {
        public TiConnector Connector { get; set; }
    }

    public class TiAddress
    {
        public string Street { get; set; }
        public string HouseNumber { get; set; }
        public string AddressSuffix { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string LandCode { get; set; }
    }

    public class TiOrganization
    {
        public string Guid { get; set; }
        public string TelematikId { get; set; }
        public string Identifier { get; set; }
        public TiOrganizationIdentifierType IdentifierType { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Initialised so that a new organisation is always sent with an address object, even an
        /// empty one.
        /// </summary>
        public TiAddress Address { get; set; } = new TiAddress();
    }

    public class TiPractitioner
    {
        public string Guid { get; set; }
        public string TelematikId { get; set; }
        public string Identifier { get; set; }
        public TiPractitionerIdentifierType IdentifierType { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NamePrefixWord { get; set; }
        public string NameSuffix { get; set; }
        public string QualificationJobTitle { get; set; }
    }

    public class TiDocumentWithContent
    {
        public string EasytiDocumentUUID { get; set; }
        public string Filename { get; set; }
        public TiDocType DocType { get; set; }
        public TiDocState DocState { get; set; }
        public string Content { get; set; }
    }

    public class TiPeriod
    {
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
    }

    public class TiInsuranceInformation
    {
        public string Iknr { get; set; }
        public string InsuranceName { get; set; }
        public string Bpg { get; set; }
        public string Dmp { get; set; }
        public TiInsuranceType InsuranceType { get; set; }
        public TiInsuranceProvider InsuranceProvider { get; set; }
        public TiWop Wop { get; set; }
        public TiPeriod InsuranceDate { get; set; }
        public bool Payment { get; set; }
    }

    public class TiErpPatient
    {
        public string Guid { get; set; }
        public string InsurantId { get; set; }
        public TiIdentifierType IdentifierType { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NameSuffix { get; set; }
        public string NamePrefixWord { get; set; }
        public TiGender Gender { get; set; }
        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue rather than absent.
        /// </summary>
        public DateTime DateOfBirth { get; set; }
        public TiInsuranceInformation InsuranceInformation { get; set; }
        public TiAddress Address { get; set; }
    }

    public class TiErpOrganization
    {
        public string Identifier { get; set; }
        public TiOrganizationIdentifierType IdentifierType { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public TiAddress Address { get; set; }
    }

    public class TiErpPractitioner
    {
        public string Identifier { get; set; }
        public TiPractitionerIdentifierType IdentifierType { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public TiQualificationType QualificationType { get; set; }
        public string QualificationJobTitle { get; set; }
        public string AsvTeamnumber { get; set; }
    }

    public class TiAccident
    {
        public TiAccidentType Type { get; set; }
        public DateTime? AccidentDate { get; set; }
        public string AccidentPlace { get; set; }
    }

    public class TiRatio
    {
        /// <summary>
        /// A decimal keeps the amount exact, for example 2.5 with Unit "ml".
        /// </summary>
        public decimal Value { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>
    /// Base of the two medication kinds; Type tells the server which one it got.
    /// </summary>
    public abstract class TiMedication
    {
        /// <summary>
        /// Set only by TiFreeTextMedication. A TiPznMedication keeps the default PZN, because PZN
        /// is the first member.
        /// </summary>
        public TiMedicationType Type { get; set; }
        public string Text { get; set; }
        public string Form { get; set; }
    }

    public class TiFreeTextMedication : TiMedication
    {
        /// <summary>
        /// The kind is fixed at construction, so a free-text medication is marked correctly without
        /// the caller setting Type.
        /// </summary>
        public TiFreeTextMedication()
        {
            Type = TiMedicationType.FreeText;
        }
    }

    /// <summary>
    /// Relies on the default value of Type being PZN. Reordering TiMedicationType would change how
    /// this class is labelled.
    /// </summary>
    public class TiPznMedication : TiMedication
    {
        public TiMedicationCategory Category { get; set; }
        public bool Vaccine { get; set; }
        public TiNormSize NormSize { get; set; }
        public string Code { get; set; }
        public TiRatio Amount { get; set; }
    }

    public class TiRecurringPrescriptionRatio
    {
        public int Numerator { get; set; }
        public int Denominator { get; set; }
    }

    public class TiRecurringPrescription
    {
        public TiRecurringPrescriptionRatio Ratio { get; set; }
        public TiPeriod Period { get; set; }
    }

    public class TiIncidentCoverage
    {
        public TiInsuranceProvider Type { get; set; }
        public string AlternativeInsuranceId { get; set; }
        public string InsuranceName { get; set; }
    }

    public class TiErpPrescription
    {
        /// <summary>
        /// Not nullable, so an unset value is sent as DateTime.MinValue.
        /// </summary>
        public DateTime AuthoredOn { get; set; }
        public TiPayment Payment { get; set; }
        public bool Emergency { get; set; }
        public bool Bvg { get; set; }
        public TiAccident Accident { get; set; }
        /// <summary>
        /// Declared as the abstract base; Type inside the object tells which kind it is.
        /// </summary>
        public TiMedication Medication { get; set; }
        public TiRecurringPrescription RecurringPrescription { get; set; }
        public string Note { get; set; }
        public string DosageInstruction { get; set; }
        /// <summary>
        /// Defaults to 0 when not set.
        /// </summary>
        public int Quantity { get; set; }
        public bool SubstitutionAllowed { get; set; }
        public TiIncidentCoverage Insurance { get; set; }
    }

    public class TiErpEntireDocument
    {
        /// <summary>
        /// Defaults to None, the first member.
        /// </summary>
        public TiAsv Asv { get; set; }
        public TiErpPatient Patient { get; set; }
        public TiErpOrganization Organization { get; set; }
        public TiErpPractitioner Practitioner { get; set; }
        /// <summary>
        /// Uses the same shape as Practitioner.
        /// </summary>
        public TiErpPractitioner Attester { get; set; }
        public TiErpPrescription MedicationRequest { get; set; }
    }
}
