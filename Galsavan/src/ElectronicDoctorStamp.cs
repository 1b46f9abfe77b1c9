/*
 * Holds the data of an electronic practice stamp as a bindable object: the organisation at the
 * site, an issuing practitioner and a responsible practitioner, each kept in a private backing
 * field written through the base class's Set. Every text setter passes its value through Left with
 * a fixed limit before storing it. The issuing title and name setters also call
 * RaisePropertyChanged for the read-only ElectronicPractitionerIssuingFullName. The Is...Valid
 * flags are plain stored bools that only outside code sets, and IsValid combines six of them. Full
 * names are built on each read by Concatenate, and the copy constructor duplicates the data
 * properties through the same setters.
 */
using GalsavanData.Ti.Enums;
using ZalvoVel.UI.Data;
using ZalvoVel.Extensions;

namespace Galsavan;

/// <summary>
/// Klasse für den elektronischen Praxisstempel.
/// </summary>
public class ElectronicDoctorStamp : ObservableObject
{
    #region Public Fields

    #region ElectronicOrganizationName

    /// <summary>
    /// Organisation name; the setter hands the incoming text to Left with a limit of 60 before Set
    /// stores it, so the field is only ever written in that form.
    /// </summary>
    private string _ElectronicOrganizationName;

    /// <summary>
    /// Name der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationName { get => _ElectronicOrganizationName; set => Set(ref _ElectronicOrganizationName, value.Left(60)); }

    #endregion

    #region ElectronicOrganizationIdentifierType

    /// <summary>
    /// Enum value that says how ElectronicOrganizationIdentifier is to be read; unlike the text
    /// properties it is stored unchanged, with no length handling.
    /// </summary>
    private TiOrganizationIdentifierType _ElectronicOrganizationIdentifierType;

    /// <summary>
    /// Identifikationsnummer Organisation oder Typ der Identifikationsnummer des Teams
    /// </summary>
    public TiOrganizationIdentifierType ElectronicOrganizationIdentifierType { get => _ElectronicOrganizationIdentifierType; set => Set(ref _ElectronicOrganizationIdentifierType, value); }

    #endregion

    #region ElectronicOrganizationIdentifier

    /// <summary>
    /// Organisation or team identifier; the setter applies Left with a limit of 9, the same limit
    /// used for both practitioner identifiers.
    /// </summary>
    private string _ElectronicOrganizationIdentifier;

    /// <summary>
    /// Identifikationsnummer Organisation oder Team
    /// </summary>
    public string ElectronicOrganizationIdentifier { get => _ElectronicOrganizationIdentifier; set => Set(ref _ElectronicOrganizationIdentifier, value.Left(9)); }

    #endregion

    #region ElectronicOrganizationStreet

    /// <summary>
    /// Street name, passed through Left with a limit of 46 on every write; the house number is kept
    /// separately.
    /// </summary>
    private string _ElectronicOrganizationStreet;

    /// <summary>
    /// Strassenname der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationStreet { get => _ElectronicOrganizationStreet; set => Set(ref _ElectronicOrganizationStreet, value.Left(46)); }

    #endregion

    #region ElectronicOrganizationHouseNumber

    /// <summary>
    /// House number as text, so values such as "12a" fit; the setter applies Left with a limit of
    /// 9.
    /// </summary>
    private string _ElectronicOrganizationHouseNumber;

    /// <summary>
    /// Hausnummer der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationHouseNumber { get => _ElectronicOrganizationHouseNumber; set => Set(ref _ElectronicOrganizationHouseNumber, value.Left(9)); }

    #endregion

    #region ElectronicOrganizationAddressSuffix

    /// <summary>
    /// Address suffix, passed through Left with a limit of 40; it has no validation flag of its
    /// own.
    /// </summary>
    private string _ElectronicOrganizationAddressSuffix;

    /// <summary>
    /// Adresszusatz der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationAddressSuffix { get => _ElectronicOrganizationAddressSuffix; set => Set(ref _ElectronicOrganizationAddressSuffix, value.Left(40)); }

    #endregion

    #region ElectronicOrganizationZipCode

    /// <summary>
    /// Postal code kept as a string, so leading zeros survive; the setter applies Left with a limit
    /// of 10, and IsElectronicOrganizationZipCodeValid is part of IsValid.
    /// </summary>
    private string _ElectronicOrganizationZipCode;

    /// <summary>
    /// Postleitzahl der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationZipCode { get => _ElectronicOrganizationZipCode; set => Set(ref _ElectronicOrganizationZipCode, value.Left(10)); }

    #endregion

    #region ElectronicOrganizationCity

    /// <summary>
    /// City name, passed through Left with a limit of 40, the same limit as the address suffix.
    /// </summary>
    private string _ElectronicOrganizationCity;

    /// <summary>
    /// Ort der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationCity { get => _ElectronicOrganizationCity; set => Set(ref _ElectronicOrganizationCity, value.Left(40)); }

    #endregion

    #region ElectronicOrganizationLandCode

    /// <summary>
    /// Country code, passed through Left with a limit of 3.
    /// </summary>
    private string _ElectronicOrganizationLandCode;

    /// <summary>
    /// Landcode der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationLandCode { get => _ElectronicOrganizationLandCode; set => Set(ref _ElectronicOrganizationLandCode, value.Left(3)); }

    #endregion

    #region ElectronicOrganizationPhone

    /// <summary>
    /// Phone number as free text, passed through Left with a limit of 30; its validation flag is
    /// not part of IsValid.
    /// </summary>
    private string _ElectronicOrganizationPhone;

    /// <summary>
    /// Telefonnummer der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationPhone { get => _ElectronicOrganizationPhone; set => Set(ref _ElectronicOrganizationPhone, value.Left(30)); }

    #endregion

    #region ElectronicOrganizationFax

    /// <summary>
    /// Fax number, passed through Left with a limit of 30, the same limit as the phone number.
    /// </summary>
    private string _ElectronicOrganizationFax;

    /// <summary>
    /// Faxnummer der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationFax { get => _ElectronicOrganizationFax; set => Set(ref _ElectronicOrganizationFax, value.Left(30)); }

    #endregion

    #region ElectronicOrganizationEmail

    /// <summary>
    /// Email address, passed through Left with a limit of 60.
    /// </summary>
    private string _ElectronicOrganizationEmail;

    /// <summary>
    /// Emailadresse der Betriebsstaette / Organisation am Standort
    /// </summary>
    public string ElectronicOrganizationEmail { get => _ElectronicOrganizationEmail; set => Set(ref _ElectronicOrganizationEmail, value.Left(60)); }

    #endregion

    #region ElectronicPractitionerIssuingTitle

    /// <summary>
    /// Issuing practitioner's title, passed through Left with a limit of 100. Set runs first and
    /// RaisePropertyChanged second, so a listener reacting to the notice for
    /// ElectronicPractitionerIssuingFullName already reads the new title.
    /// </summary>
    private string _ElectronicPractitionerIssuingTitle;

    /// <summary>
    /// Titel des ausstellenden Leistungserbringers (wird automatisch aus Titel / Vorsatzwort und Nachsatz/ Berufsbezeichnung des Stempels generiert)
    /// </summary>
    public string ElectronicPractitionerIssuingTitle { get => _ElectronicPractitionerIssuingTitle; set { Set(ref _ElectronicPractitionerIssuingTitle, value.Left(100)); RaisePropertyChanged(nameof(ElectronicPractitionerIssuingFullName)); } }

    #endregion

    #region ElectronicPractitionerIssuingFirstName

    /// <summary>
    /// Issuing first name, passed through Left with a limit of 45. It feeds both
    /// ElectronicPractitionerIssuingFullName and ElectronicPractitionerIssuingCardName, but the
    /// setter raises a notice only for the full name.
    /// </summary>
    private string _ElectronicPractitionerIssuingFirstName;

    /// <summary>
    /// Vorname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerIssuingFirstName { get => _ElectronicPractitionerIssuingFirstName; set { Set(ref _ElectronicPractitionerIssuingFirstName, value.Left(45)); RaisePropertyChanged(nameof(ElectronicPractitionerIssuingFullName)); } }

    #endregion

    #region ElectronicPractitionerIssuingLastName

    /// <summary>
    /// Issuing last name, passed through Left with a limit of 45. Like the first name, it is used
    /// by both the full name and the card name.
    /// </summary>
    private string _ElectronicPractitionerIssuingLastName;

    /// <summary>
    /// Nachname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerIssuingLastName { get => _ElectronicPractitionerIssuingLastName; set { Set(ref _ElectronicPractitionerIssuingLastName, value.Left(45)); RaisePropertyChanged(nameof(ElectronicPractitionerIssuingFullName)); } }

    #endregion

    #region ElectronicPractitionerIssuingNameSuffix

    /// <summary>
    /// Issuing name suffix, passed through Left with a limit of 20. The setter raises a notice for
    /// ElectronicPractitionerIssuingFullName as well.
    /// </summary>
    private string _ElectronicPractitionerIssuingNameSuffix;

    /// <summary>
    /// Namenszusatz des Leistungserbringers für den der Stempel ausgestellt wurde. Z.B. "Dr. med."
    /// </summary>
    public string ElectronicPractitionerIssuingNameSuffix { get => _ElectronicPractitionerIssuingNameSuffix; set { Set(ref _ElectronicPractitionerIssuingNameSuffix, value.Left(20)); RaisePropertyChanged(nameof(ElectronicPractitionerIssuingFullName)); } }

    #endregion

    #region ElectronicPractitionerIssuingNamePrefixWord

    /// <summary>
    /// Issuing prefix word, passed through Left with a limit of 20; its setter follows the same
    /// Set-then-notify pattern as the suffix.
    /// </summary>
    private string _ElectronicPractitionerIssuingNamePrefixWord;

    /// <summary>
    /// Vorsatzwort des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerIssuingNamePrefixWord { get => _ElectronicPractitionerIssuingNamePrefixWord; set { Set(ref _ElectronicPractitionerIssuingNamePrefixWord, value.Left(20)); RaisePropertyChanged(nameof(ElectronicPractitionerIssuingFullName)); } }

    #endregion

    #region ElectronicPractitionerIssuingQualificationJobTitle

    /// <summary>
    /// Issuing qualification, passed through Left with a limit of 100. Its setter raises no extra
    /// notice, and its validation flag is one of the six that make up IsValid.
    /// </summary>
    private string _ElectronicPractitionerIssuingQualificationJobTitle;

    /// <summary>
    /// Qualifikation des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerIssuingQualificationJobTitle { get => _ElectronicPractitionerIssuingQualificationJobTitle; set => Set(ref _ElectronicPractitionerIssuingQualificationJobTitle, value.Left(100)); }

    #endregion

    #region ElectronicPractitionerIssuingIdentifierType

    /// <summary>
    /// Enum that says how ElectronicPractitionerIssuingIdentifier is to be read; it is stored
    /// without any length handling.
    /// </summary>
    private TiPractitionerIdentifierType _ElectronicPractitionerIssuingIdentifierType;

    /// <summary>
    /// Artz-Id, Patientenzertfikat oder Typ der Identifikationsnummer
    /// </summary>
    public TiPractitionerIdentifierType ElectronicPractitionerIssuingIdentifierType { get => _ElectronicPractitionerIssuingIdentifierType; set => Set(ref _ElectronicPractitionerIssuingIdentifierType, value); }

    #endregion

    #region ElectronicPractitionerIssuingIdentifier

    /// <summary>
    /// Issuing practitioner identifier, passed through Left with a limit of 9. Its validation flag
    /// is not part of IsValid.
    /// </summary>
    private string _ElectronicPractitionerIssuingIdentifier;

    /// <summary>
    /// Bsnr oder Id
    /// </summary>
    public string ElectronicPractitionerIssuingIdentifier { get => _ElectronicPractitionerIssuingIdentifier; set => Set(ref _ElectronicPractitionerIssuingIdentifier, value.Left(9)); }

    #endregion

    #region ElectronicPractitionerResponsibleTitle

    /// <summary>
    /// Responsible practitioner's title, passed through Left with a limit of 100. Unlike the
    /// issuing title, ElectronicPractitionerResponsibleFullName does not include it.
    /// </summary>
    private string _ElectronicPractitionerResponsibleTitle;

    /// <summary>
    /// Titel des verantwortlich Behandelnden (wird automatisch aus Titel / Vorsatzwort und Nachsatz/ Berufsbezeichnung des Stempels generiert)
    /// </summary>
    public string ElectronicPractitionerResponsibleTitle { get => _ElectronicPractitionerResponsibleTitle; set { Set(ref _ElectronicPractitionerResponsibleTitle, value.Left(100)); } }

    #endregion

    #region ElectronicPractitionerResponsibleFirstName

    /// <summary>
    /// Responsible first name, passed through Left with a limit of 45. Its setter raises no notice
    /// beyond what Set does.
    /// </summary>
    private string _ElectronicPractitionerResponsibleFirstName;

    /// <summary>
    /// Vorname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerResponsibleFirstName { get => _ElectronicPractitionerResponsibleFirstName; set { Set(ref _ElectronicPractitionerResponsibleFirstName, value.Left(45)); } }

    #endregion

    #region ElectronicPractitionerResponsibleLastName

    /// <summary>
    /// Responsible last name, passed through Left with a limit of 45; together with the first name
    /// it forms ElectronicPractitionerResponsibleFullName.
    /// </summary>
    private string _ElectronicPractitionerResponsibleLastName;

    /// <summary>
    /// Nachname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerResponsibleLastName { get => _ElectronicPractitionerResponsibleLastName; set { Set(ref _ElectronicPractitionerResponsibleLastName, value.Left(45)); } }

    #endregion

    #region ElectronicPractitionerResponsibleNameSuffix

    /// <summary>
    /// Responsible name suffix, passed through Left with a limit of 20.
    /// </summary>
    private string _ElectronicPractitionerResponsibleNameSuffix;

    /// <summary>
    /// Namenszusatz des Leistungserbringers für den der Stempel ausgestellt wurde. Z.B. "Dr. med."
    /// </summary>
    public string ElectronicPractitionerResponsibleNameSuffix { get => _ElectronicPractitionerResponsibleNameSuffix; set { Set(ref _ElectronicPractitionerResponsibleNameSuffix, value.Left(20)); } }

    #endregion

    #region ElectronicPractitionerResponsibleNamePrefixWord

    /// <summary>
    /// Responsible prefix word, passed through Left with a limit of 20.
    /// </summary>
    private string _ElectronicPractitionerResponsibleNamePrefixWord;

    /// <summary>
    /// Vorsatzwort des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerResponsibleNamePrefixWord { get => _ElectronicPractitionerResponsibleNamePrefixWord; set { Set(ref _ElectronicPractitionerResponsibleNamePrefixWord, value.Left(20)); } }

    #endregion

    #region ElectronicPractitionerResponsibleQualificationJobTitle

    /// <summary>
    /// Responsible qualification, passed through Left with a limit of 100.
    /// </summary>
    private string _ElectronicPractitionerResponsibleQualificationJobTitle;

    /// <summary>
    /// Qualifikation des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public string ElectronicPractitionerResponsibleQualificationJobTitle { get => _ElectronicPractitionerResponsibleQualificationJobTitle; set => Set(ref _ElectronicPractitionerResponsibleQualificationJobTitle, value.Left(100)); }

    #endregion

    #region ElectronicPractitionerResponsibleIdentifier

    /// <summary>
    /// Responsible identifier, passed through Left with a limit of 9. The responsible practitioner
    /// has no identifier-type property of its own.
    /// </summary>
    private string _ElectronicPractitionerResponsibleIdentifier;

    /// <summary>
    /// Bsnr oder Id
    /// </summary>
    public string ElectronicPractitionerResponsibleIdentifier { get => _ElectronicPractitionerResponsibleIdentifier; set => Set(ref _ElectronicPractitionerResponsibleIdentifier, value.Left(9)); }

    #endregion

    #endregion

    #region Validation Fields

    #region IsElectronicOrganizationNameValid

    /// <summary>
    /// Nothing in this class writes the validation flags; outside code sets them. Each starts as
    /// false, so a new stamp reports IsValid as false until all six flags that IsValid reads have
    /// been set to true.
    /// </summary>
    private bool _IsElectronicOrganizationNameValid;

    /// <summary>
    /// Name der Betriebsstaette / Organisation am Standort
    /// </summary>
    public bool IsElectronicOrganizationNameValid { get => _IsElectronicOrganizationNameValid; set => Set(ref _IsElectronicOrganizationNameValid, value); }

    #endregion

    #region IsElectronicOrganizationBsnrValid

    /// <summary>
    /// One of the six flags that IsValid combines.
    /// </summary>
    private bool _IsElectronicOrganizationBsnrValid;

    /// <summary>
    /// Betriebsstätten-Nummer
    /// </summary>
    public bool IsElectronicOrganizationBsnrValid { get => _IsElectronicOrganizationBsnrValid; set => Set(ref _IsElectronicOrganizationBsnrValid, value); }

    #endregion

    #region IsElectronicOrganizationStreetValid

    /// <summary>
    /// Stored and notified, but not read by IsValid, so a false value here does not make the stamp
    /// invalid.
    /// </summary>
    private bool _IsElectronicOrganizationStreetValid;

    /// <summary>
    /// Strassenname der Betriebsstaette / Organisation am Standort
    /// </summary>
    public bool IsElectronicOrganizationStreetValid { get => _IsElectronicOrganizationStreetValid; set => Set(ref _IsElectronicOrganizationStreetValid, value); }

    #endregion

    #region IsElectronicOrganizationHouseNumberValid

    /// <summary>
    /// Like the street flag, this is not part of IsValid.
    /// </summary>
    private bool _IsElectronicOrganizationHouseNumberValid;

    /// <summary>
    /// Hausnummer der Betriebsstaette / Organisation am Standort
    /// </summary>
    public bool IsElectronicOrganizationHouseNumberValid { get => _IsElectronicOrganizationHouseNumberValid; set => Set(ref _IsElectronicOrganizationHouseNumberValid, value); }

    #endregion

    #region IsElectronicOrganizationZipCodeValid

    /// <summary>
    /// One of the six flags combined by IsValid.
    /// </summary>
    private bool _IsElectronicOrganizationZipCodeValid;

    /// <summary>
    /// PLZ der Betriebsstaette / Organisation am Standort
    /// </summary>
    public bool IsElectronicOrganizationZipCodeValid { get => _IsElectronicOrganizationZipCodeValid; set => Set(ref _IsElectronicOrganizationZipCodeValid, value); }

    #endregion

    #region IsElectronicOrganizationPhoneValid

    /// <summary>
    /// Not part of IsValid.
    /// </summary>
    private bool _IsElectronicOrganizationPhoneValid;

    /// <summary>
    /// Telefonnummer der Betriebsstaette / Organisation am Standort
    /// </summary>
    public bool IsElectronicOrganizationPhoneValid { get => _IsElectronicOrganizationPhoneValid; set => Set(ref _IsElectronicOrganizationPhoneValid, value); }

    #endregion

    #region IsElectronicPractitionerIssuingFirstNameValid

    /// <summary>
    /// Read by IsValid together with the issuing last-name and qualification flags.
    /// </summary>
    private bool _IsElectronicPractitionerIssuingFirstNameValid;

    /// <summary>
    /// Vorname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public bool IsElectronicPractitionerIssuingFirstNameValid { get => _IsElectronicPractitionerIssuingFirstNameValid; set => Set(ref _IsElectronicPractitionerIssuingFirstNameValid, value); }

    #endregion

    #region IsElectronicPractitionerIssuingLastNameValid

    /// <summary>
    /// Read by IsValid.
    /// </summary>
    private bool _IsElectronicPractitionerIssuingLastNameValid;

    /// <summary>
    /// Nachname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public bool IsElectronicPractitionerIssuingLastNameValid { get => _IsElectronicPractitionerIssuingLastNameValid; set => Set(ref _IsElectronicPractitionerIssuingLastNameValid, value); }

    #endregion

    #region IsElectronicPractitionerIssuingQualificationJobTitleValid

    /// <summary>
    /// Read by IsValid; it is the last operand of the &amp;&amp; chain.
    /// </summary>
    private bool _IsElectronicPractitionerIssuingQualificationJobTitleValid;

    /// <summary>
    /// Qualifikation des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public bool IsElectronicPractitionerIssuingQualificationJobTitleValid { get => _IsElectronicPractitionerIssuingQualificationJobTitleValid; set => Set(ref _IsElectronicPractitionerIssuingQualificationJobTitleValid, value); }

    #endregion

    #region IsElectronicPractitionerIssuingIdentifierValid

    /// <summary>
    /// Not read by IsValid, even though the matching identifier has a validation flag.
    /// </summary>
    private bool _IsElectronicPractitionerIssuingIdentifierValid;

    /// <summary>
    /// Bsnr oder Id
    /// </summary>
    public bool IsElectronicPractitionerIssuingIdentifierValid { get => _IsElectronicPractitionerIssuingIdentifierValid; set => Set(ref _IsElectronicPractitionerIssuingIdentifierValid, value); }

    #endregion

    #region IsElectronicPractitionerResponsibleExists

    /// <summary>
    /// Marks whether a responsible practitioner is present. Nothing in this class reads it, it is
    /// not part of IsValid, and the copy constructor does not copy it.
    /// </summary>
    private bool _IsElectronicPractitionerResponsibleExists;

    /// <summary>
    /// Gibt an ob ein verantwortlicher Leistungserbringer existiert oder nicht
    /// </summary>
    public bool IsElectronicPractitionerResponsibleExists { get => _IsElectronicPractitionerResponsibleExists; set => Set(ref _IsElectronicPractitionerResponsibleExists, value); }

    #endregion

    #region IsElectronicPractitionerResponsibleFirstNameValid

    /// <summary>
    /// The responsible practitioner's validation flags are stored here only; IsValid reads none of
    /// them.
    /// </summary>
    private bool _IsElectronicPractitionerResponsibleFirstNameValid;

    /// <summary>
    /// Vorname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public bool IsElectronicPractitionerResponsibleFirstNameValid { get => _IsElectronicPractitionerResponsibleFirstNameValid; set => Set(ref _IsElectronicPractitionerResponsibleFirstNameValid, value); }

    #endregion

    #region IsElectronicPractitionerResponsibleLastNameValid

    /// <summary>
    /// Responsible last-name flag, not read by IsValid.
    /// </summary>
    private bool _IsElectronicPractitionerResponsibleLastNameValid;

    /// <summary>
    /// Nachname des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public bool IsElectronicPractitionerResponsibleLastNameValid { get => _IsElectronicPractitionerResponsibleLastNameValid; set => Set(ref _IsElectronicPractitionerResponsibleLastNameValid, value); }

    #endregion

    #region IsElectronicPractitionerResponsibleQualificationJobTitleValid

    /// <summary>
    /// Responsible qualification flag, not read by IsValid.
    /// </summary>
    private bool _IsElectronicPractitionerResponsibleQualificationJobTitleValid;

    /// <summary>
    /// Qualifikation des Leistungserbringers für den der Stempel ausgestellt wurde
    /// </summary>
    public bool IsElectronicPractitionerResponsibleQualificationJobTitleValid { get => _IsElectronicPractitionerResponsibleQualificationJobTitleValid; set => Set(ref _IsElectronicPractitionerResponsibleQualificationJobTitleValid, value); }

    #endregion

    #region IsElectronicPractitionerResponsibleIdentifierValid

    /// <summary>
    /// Responsible identifier flag, not read by IsValid.
    /// </summary>
    private bool _IsElectronicPractitionerResponsibleIdentifierValid;

    /// <summary>
    /// Bsnr oder Id
    /// </summary>
    public bool IsElectronicPractitionerResponsibleIdentifierValid { get => _IsElectronicPractitionerResponsibleIdentifierValid; set => Set(ref _IsElectronicPractitionerResponsibleIdentifierValid, value); }

    #region IsRewritten

    /// <summary>
    /// Plain stored flag with change notice through Set. Nothing in this class reads it, and the
    /// copy constructor does not copy it, so a copy starts with false.
    /// </summary>
    private bool _IsRewritten;

    public bool IsRewritten { get => _IsRewritten; set => Set(ref _IsRewritten, value); }

    #endregion

    #endregion

    #endregion

    #region Concat

    #region ElectronicPractitionerIssuingFullName

    /// <summary>
    /// Joins title, first name and last name with single spaces on each read. Null or empty parts
    /// are skipped at the edges, as traced at Concatenate.
    /// </summary>
    public string ElectronicPractitionerIssuingFullName => Concatenate(ElectronicPractitionerIssuingTitle, ElectronicPractitionerIssuingFirstName, ElectronicPractitionerIssuingLastName);

    #endregion

    #region ElectronicPractitionerResponsibleFullName

    /// <summary>
    /// First and last name only; the responsible title is not included, and the setters raise no
    /// notice for this property.
    /// </summary>
    public string ElectronicPractitionerResponsibleFullName => Concatenate(ElectronicPractitionerResponsibleFirstName, ElectronicPractitionerResponsibleLastName);

    #endregion

    #region ElectronicPractitionerIssuingCardName

    /// <summary>
    /// Same parts as ElectronicPractitionerIssuingFullName minus the title, recomputed on each
    /// read.
    /// </summary>
    public string ElectronicPractitionerIssuingCardName => Concatenate(ElectronicPractitionerIssuingFirstName, ElectronicPractitionerIssuingLastName);

    #endregion

    #region IsValid

    /// <summary>
    /// Gibt an, ob der Stempel gültige Daten enthält
    /// </summary>
    public bool IsValid =>
        IsElectronicOrganizationNameValid &&
        IsElectronicOrganizationBsnrValid &&
        IsElectronicOrganizationZipCodeValid &&
        IsElectronicPractitionerIssuingFirstNameValid &&
        IsElectronicPractitionerIssuingLastNameValid &&
        IsElectronicPractitionerIssuingQualificationJobTitleValid;

    #endregion

    /// <summary>
    /// Joins the parts left to right, trimming after each step. For ("", "A", null), the first step
    /// gives (null + " " + "").Trim() = "", the second gives " A".Trim() = "A", and the third gives
    /// "A ".Trim() = "A". Empty or null parts therefore add no leading or trailing spaces.
    /// </summary>
    private string Concatenate(params string[] values)
    {
        // Starting from null works because C# string concatenation treats null as empty. With no
        // arguments the loop does not run, and the method returns this null.
        string concatenation = null;
        // Trimming inside the loop also removes spaces at the ends of each value itself, not just
        // the separator, because the whole running string is trimmed.
        foreach (string value in values)
            concatenation = (concatenation + " " + value).Trim();

        // Returns a single-space-joined string, or an empty string if every part was null or
        // empty.
        return concatenation;
    }

    #endregion

    /// <summary>
    /// Leaves every field at its default value: null strings, default enum values and false flags.
    /// </summary>
    public ElectronicDoctorStamp()
    {
    }

    /// <summary>
    /// Copies all 27 data properties through their public setters, so each value passes through
    /// Left again and raises change notices. None of the bool flags is copied, including
    /// IsRewritten and IsElectronicPractitionerResponsibleExists. A null argument throws
    /// NullReferenceException on the first read.
    /// </summary>
    public ElectronicDoctorStamp(ElectronicDoctorStamp electronicDoctorStamp) : this()
    {
        ElectronicOrganizationName = electronicDoctorStamp.ElectronicOrganizationName;
        ElectronicOrganizationIdentifier = electronicDoctorStamp.ElectronicOrganizationIdentifier;
        ElectronicOrganizationIdentifierType = electronicDoctorStamp.ElectronicOrganizationIdentifierType;
        ElectronicOrganizationStreet = electronicDoctorStamp.ElectronicOrganizationStreet;
        ElectronicOrganizationHouseNumber = electronicDoctorStamp.ElectronicOrganizationHouseNumber;
        ElectronicOrganizationAddressSuffix = electronicDoctorStamp.ElectronicOrganizationAddressSuffix;
        ElectronicOrganizationZipCode = electronicDoctorStamp.ElectronicOrganizationZipCode;
        ElectronicOrganizationCity = electronicDoctorStamp.ElectronicOrganizationCity;
        ElectronicOrganizationLandCode = electronicDoctorStamp.ElectronicOrganizationLandCode;
        ElectronicOrganizationPhone = electronicDoctorStamp.ElectronicOrganizationPhone;
        ElectronicOrganizationFax = electronicDoctorStamp.ElectronicOrganizationFax;
        ElectronicOrganizationEmail = electronicDoctorStamp.ElectronicOrganizationEmail;
        // The issuing title and name assignments each also raise a notice for
        // ElectronicPractitionerIssuingFullName.
        ElectronicPractitionerIssuingTitle = electronicDoctorStamp.ElectronicPractitionerIssuingTitle;
        ElectronicPractitionerIssuingFirstName = electronicDoctorStamp.ElectronicPractitionerIssuingFirstName;
        ElectronicPractitionerIssuingLastName = electronicDoctorStamp.ElectronicPractitionerIssuingLastName;
        ElectronicPractitionerIssuingNameSuffix = electronicDoctorStamp.ElectronicPractitionerIssuingNameSuffix;
        ElectronicPractitionerIssuingNamePrefixWord = electronicDoctorStamp.ElectronicPractitionerIssuingNamePrefixWord;
        ElectronicPractitionerIssuingQualificationJobTitle = electronicDoctorStamp.ElectronicPractitionerIssuingQualificationJobTitle;
        ElectronicPractitionerIssuingIdentifierType = electronicDoctorStamp.ElectronicPractitionerIssuingIdentifierType;
        ElectronicPractitionerIssuingIdentifier = electronicDoctorStamp.ElectronicPractitionerIssuingIdentifier;
        ElectronicPractitionerResponsibleTitle = electronicDoctorStamp.ElectronicPractitionerResponsibleTitle;
        ElectronicPractitionerResponsibleFirstName = electronicDoctorStamp.ElectronicPractitionerResponsibleFirstName;
        ElectronicPractitionerResponsibleLastName = electronicDoctorStamp.ElectronicPractitionerResponsibleLastName;
        ElectronicPractitionerResponsibleNameSuffix = electronicDoctorStamp.ElectronicPractitionerResponsibleNameSuffix;
        ElectronicPractitionerResponsibleNamePrefixWord = electronicDoctorStamp.ElectronicPractitionerResponsibleNamePrefixWord;
        ElectronicPractitionerResponsibleQualificationJobTitle = electronicDoctorStamp.ElectronicPractitionerResponsibleQualificationJobTitle;
        // This is the last of the 27 data properties; all validation flags on the new instance
        // stay false.
        ElectronicPractitionerResponsibleIdentifier = electronicDoctorStamp.ElectronicPractitionerResponsibleIdentifier;
    }
}
