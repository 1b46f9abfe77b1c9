/*
 * Holds German user-facing validation texts, grouped into nested static classes named after the
 * field or feature they concern, so a caller reads a message as ValidationMessages.Field.Kind.
 * Most entries are constants named by failure kind, such as Mandatory, Invalid, Duplicate or
 * CausesLockout. A few static methods build a message from a runtime value. Nested classes narrow
 * a message to a sub-case, as Children.Roles does for Children. Nothing here checks input: it only
 * supplies text, and the code that runs a check decides which message applies.
 */
using System;
using System.Linq;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// The entries are const, so their text is copied into each referencing assembly at compile
    /// time. After a message is edited, assemblies outside this one keep the old wording until they
    /// are rebuilt.
    /// </summary>
    public static class ValidationMessages
    {
        public static class Text
        {
            public const string Mandatory = "Text ist ein Pflichtfeld";

            /// <summary>
            /// Builds the forbidden-characters message from the given array; the fixed German
            /// prefix always appears first.
            /// </summary>
            public static string InvalidCharacters(char[] characters)
            {
                // The null-conditional operator skips the whole Select, AsString and Trim chain
                // when characters is null, and concatenating null adds nothing, so a null array
                // yields the prefix alone. Otherwise each character is followed by a space,
                // AsString turns the sequence into one string, and Trim removes whitespace at the
                // ends.
                return "Folgende Symbole dürfen nicht verwendet werden: " + characters?.Select(c => c + " ").AsString().Trim();
            }
        }

        /// <summary>
        /// Messages for selections of child entries. The outer Mandatory and CausesLockout are the
        /// generic texts, while Roles, BusinessUnits and AssignedUsers carry wording for groups,
        /// organisations and assigned doctors.
        /// </summary>
        public static class Children
        {
            public const string Mandatory = "Bitte wählen Sie mindestens einen Eintrag aus";
            /// <summary>
            /// States that the current selection would stop the user from signing in as
            /// administrator.
            /// </summary>
            public const string CausesLockout = "Die aktuelle Auswahl würde dazu führen, dass Sie sich nicht mehr als Administrator anmelden könnten";

            public static class Roles
            {
                public const string Mandatory = "Die Auswahl von mindestens einer Gruppe ist erforderlich";
                /// <summary>
                /// Reports that users were removed because they would otherwise belong to no group;
                /// BusinessUnits holds the organisation counterpart.
                /// </summary>
                public const string RemovedUser = "Einer oder mehrere Benutzer wurden entfernt, die ansonsten keiner Gruppe mehr zugeordnet wären";

                /// <summary>
                /// Wraps the parent name in escaped double quotes, so parent "Admins" gives Gruppe
                /// darf nicht "Admins" untergeordnet werden; a null parent leaves the quotes empty
                /// because concatenation treats null as empty.
                /// </summary>
                public static string ParentInChild(string parent) { return "Gruppe darf nicht \"" + parent + "\" untergeordnet werden"; }
            }
            public static class BusinessUnits
            {
                public const string Mandatory = "Die Auswahl von mindestens einer Organisation ist erforderlich";
                public const string RemovedUser = "Einer oder mehrere Benutzer wurden entfernt, die ansonsten keiner Organisation mehr zugeordnet wären";

                /// <summary>
                /// Same pattern as Roles.ParentInChild, with Organisation in place of Gruppe.
                /// </summary>
                public static string ParentInChild(string parent) { return "Organisation darf nicht \"" + parent + "\" untergeordnet werden"; }
            }
            public static class AssignedUsers
            {
                public const string Mandatory = "Die Auswahl von mindestens einem zugewiesenen Arzt ist erforderlich";
                /// <summary>
                /// Warns that one or more staff members would be left without an assigned doctor.
                /// </summary>
                public const string CausesLockout = "Die aktuelle Auswahl würde dazu führen, dass ein oder mehrere Mitarbeiter keinem Arzt mehr zugeordnet wären";
            }
        }
        /// <summary>
        /// Mirrors Email below with the billing-address label and the same four failure kinds.
        /// </summary>
        public static class BillingEmail
        {
            public const string Mandatory = "E-Mail-Rechnungsadresse ist ein Pflichtfeld";
            public const string Invalid = "E-Mail-Rechnungsadresse ist ungültig";
            public const string Duplicate = "Diese E-Mail-Rechnungsadresse ist bereits in Verwendung";
            /// <summary>
            /// UmlautRestriction is kept apart from Invalid: it says umlauts are not supported and
            /// asks for a different address.
            /// </summary>
            public const string UmlautRestriction = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Rechnungsadresse.";
        }
        public static class Birthday
        {
            public const string Mandatory = "Geburtsdatum ist ein Pflichtfeld";
        }
        public static class Bsnr
        {
            public const string Mandatory = "BSNR ist ein Pflichtfeld";
            public const string Invalid = "BSNR ist ungültig";
        }
        public static class City
        {
            public const string Mandatory = "Stadt ist ein Pflichtfeld";
        }
        /// <summary>
        /// Future and Past are opposite rules, one requiring a date in the future and the other
        /// forbidding it; YearMonth asks for both month and year.
        /// </summary>
        public static class Date
        {
            public const string Mandatory = "Datum ist ein Pflichtfeld";
            public const string Future = "Datum muss in der Zukunft liegen";
            public const string Past = "Datum darf nicht in der Zukunft liegen";
            public const string YearMonth = "Eingabe von Monat und Jahr erforderlich";
        }
        public static class DateRange
        {
            public const string Mandatory = "Datumsbereich ist ein Pflichtfeld";
            public const string Invalid = "Datumsbereich ist ungültig";
            /// <summary>
            /// Duplicate here means an overlapping range, not only an identical one.
            /// </summary>
            public const string Duplicate = "Ein überschneidender Datumsbereich existiert bereits";
        }
        public static class Discipline
        {
            public const string Mandatory = "Fachgebiet ist ein Pflichtfeld";
        }
        /// <summary>
        /// Splits the required-field texts by input: Note, Schema and Text each name what is
        /// missing.
        /// </summary>
        public static class Dosage
        {
            public static class Note
            {
                public const string Mandatory = "Bitte geben Sie ein Abgabehinweis ein";
            }
            public static class Schema
            {
                public const string Mandatory = "Bitte geben Sie ein Dosierungsschema ein";
            }
            public static class Text
            {
                public const string Mandatory = "Bitte geben Sie einen Freitext ein";
            }
        }

        /// <summary>
        /// Three separate states for the e-prescription folder: empty, not found, and
        /// write-protected.
        /// </summary>
        public static class EPrescriptionsStoragePath
        {
            public const string Mandatory = "\"Ordner für E-Rezepte\" ist ein Pflichtfeld";
            public const string DirNotFound = "\"Ordner für E-Rezepte\" wurde nicht gefunden.";
            public const string AccessDenied = "Der Ordner für E-Rezepte ist schreibgeschützt";
        }

        /// <summary>
        /// Differs from BillingEmail only in the field label.
        /// </summary>
        public static class Email 
        {
            public const string Mandatory = "E-Mail-Adresse ist ein Pflichtfeld";
            public const string Invalid = "E-Mail-Adresse ist ungültig";
            public const string Duplicate = "Diese E-Mail-Adresse ist bereits in Verwendung";
            public const string UmlautRestriction = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
        }
        /// <summary>
        /// Like PracticeName, the text gives invoicing as the reason the field is required.
        /// </summary>
        public static class FacilityName
        {
            public const string Mandatory = "Name der Einrichtung ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
        }
        /// <summary>
        /// Fax has only an Invalid text and no Mandatory one.
        /// </summary>
        public static class Fax
        {
            public const string Invalid = "Faxnummer ist ungültig";
        }
        public static class FirstName
        {
            public const string Mandatory = "Vorname ist ein Pflichtfeld";
        }
        public static class GroupPracticeName
        {
            public const string Mandatory = "Name der Gemeinschaftspraxis ist ein Pflichtfeld";
        }
        /// <summary>
        /// Required-field texts for the parts of an HmvProduct entry: amount, diagnosis,
        /// justification and period.
        /// </summary>
        public static class HmvProduct
        {
            public static class Amount
            {
                public const string Mandatory = "Die Anzahl ist ein Pflichtfeld";
            }
            public static class Condition
            {
                public const string Mandatory = "Die Diagnose ist ein Pflichtfeld";
            }
            public static class Justification
            {
                public const string Mandatory = "Die Begründung ist ein Pflichtfeld";
            }
            public static class Period
            {
                public const string Mandatory = "Die Auswahl von einem Zeitraum ist erforderlich";
            }
        }
        public static class HouseNumber
        {
            public const string Mandatory = "Hausnummer ist ein Pflichtfeld";
        }
        public static class IdentifierType
        {
            public const string Mandatory = "Versicherungskartentyp ist ein Pflichtfeld";
        }
        public static class Iknr
        {
            public const string Mandatory = "IKNR ist ein Pflichtfeld";
            public const string Invalid = "IKNR ist ungültig";
        }
        public static class InsuranceCompanyName
        {
            public const string Mandatory = "Krankenkasse ist ein Pflichtfeld";
        }
        /// <summary>
        /// Besides Mandatory and Invalid, these texts spell out a format: ten characters, a leading
        /// letter, nine trailing digits and a valid check digit. If the enforced format changes,
        /// these texts have to change with it.
        /// </summary>
        public static class InsuranceID
        {
            public const string Mandatory = "Versichertennummer ist ein Pflichtfeld";
            public const string Invalid = "Versichertennummer ist ungültig";
            public const string Length = "Versichertennummer muss 10 Zeichen lang sein";
            public const string FirstCharacter = "Das erste Zeichen muss ein Buchstabe sein";
            public const string NumericPart = "Die letzten 9 Zeichen müssen Ziffern sein";
            public const string CheckDigit = "Die Prüfziffer ist ungültig";
        }
        /// <summary>
        /// Shown when users would deactivate their own account and so lock themselves out.
        /// </summary>
        public static class IsValid
        {
            public const string CausesLockout = "Sie können Ihren eigenen Zugang nicht deaktivieren, da Sie sich nicht mehr anmelden könnten";
        }
        public static class JobTitle
        {
            public const string Mandatory = "Berufsbezeichnung ist ein Pflichtfeld";
        }
        /// <summary>
        /// Lanr and Lzanr have the same three failure kinds; the Lzanr texts name LANR / LZANR
        /// together.
        /// </summary>
        public static class Lanr
        {
            public const string Mandatory = "LANR ist ein Pflichtfeld";
            public const string Invalid = "LANR ist ungültig";
            public const string Duplicate = "LANR darf nicht mehrmals verwendet werden";
        }
        public static class LastName
        {
            public const string Mandatory = "Nachname ist ein Pflichtfeld";
        }
        public static class Lzanr
        {
            public const string Mandatory = "LANR / LZANR ist ein Pflichtfeld";
            public const string Invalid = "LANR / LZANR ist ungültig";
            public const string Duplicate = "LANR / LZANR darf nicht mehrmals verwendet werden";
        }
        public static class Name
        {
            public const string Mandatory = "Name ist ein Pflichtfeld";
        }
        /// <summary>
        /// Messages for the offer request form. Its Name and Phone texts match the top-level Name
        /// and Phone, while Mail.Invalid refers to the address format.
        /// </summary>
        public static class OfferRequest
        {
            public static class Address
            {
                public const string Mandatory = "Adresse ist ein Pflichtfeld";
            }
            public static class Description
            {
                public const string Mandatory = "Beschreibung ist ein Pflichtfeld";
            }
            public static class Mail
            {
                public const string Mandatory = "E-Mail ist ein Pflichtfeld";
                public const string Invalid = "Format der E-Mail-Adresse ist ungültig";
            }
            public static class Name
            {
                public const string Mandatory = "Name ist ein Pflichtfeld";
            }
            public static class Phone
            {
                public const string Mandatory = "Telefonnummer ist ein Pflichtfeld";
                public const string Invalid = "Telefonnummer ist ungültig";
            }
        }
        public static class OrganizationIdentifierTyp
        {
            public const string Mandatory = "Betriebsstätten-Identifier-Typ ist ein Pflichtfeld";
        }
        public static class OrganizationName
        {
            public const string Mandatory = "Betriebsstätte Name ist ein Pflichtfeld";
        }
        /// <summary>
        /// A top-level Mandatory, plus Current, New and Repeat for the steps of a password change.
        /// </summary>
        public static class Password
        {
            public const string Mandatory = "Passwort ist ein Pflichtfeld";

            public static class Current
            {
                public const string Mandatory = "Bitte geben Sie das aktuelle Passwort ein";
                public const string Invalid = "Aktuelles Passwort ist ungültig";
                /// <summary>
                /// Error is the general failure text for the password change, separate from Invalid
                /// for a wrong current password.
                /// </summary>
                public const string Error = "Bei der Passwortänderung ist ein Fehler aufgetreten";
            }
            public static class New
            {
                public const string Mandatory = "Bitte geben Sie ein Passwort ein";
                /// <summary>
                /// Spells out the policy: 6 to 20 characters with upper-case and lower-case
                /// letters, digits and special characters. Keep it in step with the check that
                /// reports it.
                /// </summary>
                public const string Invalid = "Passwort muss zwischen 6-20 Zeichen lang sein und Groß-, Kleinbuchstaben, Zahlen sowie Sonderzeichen enthalten";
            }
            public static class Repeat
            {
                public const string Invalid = "Passwortwiederholung stimmt nicht überein";
            }
        }
        public static class PatientInsuranceProvider
        {
            public const string Mandatory = "Versicherungsart ist ein Pflichtfeld";
        }
        public static class PatientInsuranceType
        {
            public const string Mandatory = "Versichertenart ist ein Pflichtfeld";
        }
        public static class Phone
        {
            public const string Mandatory = "Telefonnummer ist ein Pflichtfeld";
            public const string Invalid = "Telefonnummer ist ungültig";
        }
        public static class PracticeName
        {
            public const string Mandatory = "Name Praxis ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
        }
        public static class PractitionerIssuingIdentifierTyp
        {
            public const string Mandatory = "Arzt-Identifier-Typ ist ein Pflichtfeld";
        }
        public static class Profession
        {
            public const string Mandatory = "Beruf ist ein Pflichtfeld";
        }
        public static class Salutation
        {
            public const string Mandatory = "Anrede ist ein Pflichtfeld";
        }
        /// <summary>
        /// Most search messages require at least three characters. Atc and Icd also accept a code
        /// instead, and Molecules.Single asks for one search term only.
        /// </summary>
        public static class Search
        {
            public static class Atc
            {
                public const string Mandatory = "Bitte geben Sie mindestens 3 Zeichen oder einen ATC Code ein";
            }
            public static class Digas
            {
                public const string Mandatory = "Bitte geben Sie mindestens 3 Zeichen ein";
            }
            public static class Hmvs
            {
                public const string Mandatory = "Bitte geben Sie mindestens 3 Zeichen ein";
            }
            public static class Icd
            {
                public const string Mandatory = "Bitte geben Sie mindestens 3 Zeichen oder einen ICD-10 Code ein";
            }
            public static class Molecules
            {
                public const string Mandatory = "Bitte geben Sie mindestens 3 Zeichen ein";
                public const string Single = "Bitte geben Sie nur einen Suchbegriff ein";
            }
            public static class Products
            {
                public const string Mandatory = "Bitte geben Sie mindestens 3 Zeichen ein";
            }
        }
        public static class Secret
        {
            public const string Mandatory = "Secret ist ein Pflichtfeld";
        }
        /// <summary>
        /// SelectedHbaCard asks the user to pick a doctor, and SelectedSmcBCard asks for a site.
        /// </summary>
        public static class SelectedHbaCard
        {
            public const string Mandatory = "Wählen Sie einen Arzt aus.";
        }
        public static class SelectedSmcBCard
        {
            public const string Mandatory = "Wählen Sie eine Betriebsstätte aus.";
        }
        public static class Standortnummer
        {
            public const string Mandatory = "Standortnummer ist ein Pflichtfeld";
            /// <summary>
            /// Lists the format rules: exactly nine digits, starting with 77, a 0 in seventh place
            /// and a facility type ID from 00 to 16 at the end. By this text, 771234016 fits: nine
            /// digits, 77 first, 0 seventh, 16 last.
            /// </summary>
            public const string Invalid = "Die eingegebene Standortnummer ist ungültig – sie muss aus genau 9 Ziffern bestehen, mit '77' beginnen, nur Zahlen enthalten, an der 7. Stelle eine '0' aufweisen und eine gültige Einrichtungstyp-ID zwischen 00 und 16 am Ende enthalten.";
        }
        public static class Street
        {
            public const string Mandatory = "Straße ist ein Pflichtfeld";
        }
        /// <summary>
        /// Covers street and house number as one pair, next to the separate Street and HouseNumber
        /// texts.
        /// </summary>
        public static class StreetHouseNumber
        {
            public const string Mandatory = "Straße und Hausnummer sind Pflichtfelder";
        }
        public static class SystemOid
        {
            public const string Mandatory = "SystemOid ist ein Pflichtfeld";
        }
        public static class Town
        {
            public const string Mandatory = "Ort ist ein Pflichtfeld";
        }
        public static class Url
        {
            public const string Mandatory = "Url ist ein Pflichtfeld";
            public const string Invalid = "Url ist ungültig";
        }
        public static class UserName
        {
            public const string Mandatory = "Benutzername ist ein Pflichtfeld";
            /// <summary>
            /// Invalid names the rule directly: the user name must be alphanumeric.
            /// </summary>
            public const string Invalid = "Benutzername muss alphanumerisch sein";
            public const string Duplicate = "Dieser Benutzername ist bereits in Verwendung";
        }
        /// <summary>
        /// Wop has only an Invalid text and no Mandatory one.
        /// </summary>
        public static class Wop
        {
            public const string Invalid = "WOP ist ungültig";
        }
        /// <summary>
        /// Postal code texts for a missing value and an invalid value.
        /// </summary>
        public static class ZipCode
        {
            public const string Mandatory = "Postleitzahl ist ein Pflichtfeld";
            public const string Invalid = "Postleitzahl ist ungültig";
        }
    }
}
