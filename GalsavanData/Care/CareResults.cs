using System.Collections.Generic;
using System.ComponentModel;
using GalsavanData.Care.Entities;

namespace GalsavanData.Care.Results
{
    /// <summary>
    /// Answer codes of the care server; Success and Unauthorized carry their HTTP codes.
    /// </summary>
    public enum CareResponseStatus
    {
        /// <summary>
        /// The numbers are the server's own codes, so each member must keep its value. The
        /// Description holds the German text for the code.
        /// </summary>
        [Description("Erfolgreich")] Success = 200,
        /// <summary>
        /// Only Success and Unauthorized share numbers with HTTP; the remaining codes run without
        /// gaps from 1001 to 1022.
        /// </summary>
        [Description("Nicht angemeldet")] Unauthorized = 401,
        [Description("Fehlender Parameter")] MissingParameter = 1001,
        [Description("Ungültiger Parameter")] InvalidParameter = 1002,
        [Description("Ungültiger API-Schlüssel")] InvalidApiKey = 1003,
        [Description("Ungültiges Token")] InvalidToken = 1004,
        [Description("Ungültiges Aktualisierungstoken")] InvalidRefreshToken = 1005,
        [Description("Unbekannter Benutzer")] InvalidUser = 1006,
        [Description("Kein Passwort")] NoPassword = 1007,
        [Description("Passwort falsch")] PasswordInvalid = 1008,
        [Description("E-Mail-Adresse ungültig")] EmailInvalid = 1009,
        [Description("Benutzer existiert bereits")] UserAlreadyExists = 1010,
        [Description("Konto gesperrt")] AccountDisabled = 1011,
        [Description("Konto fehlerhaft")] AccountFailed = 1012,
        [Description("Registrierung fehlgeschlagen")] RegistrionFailed = 1013,
        [Description("Validierung fehlgeschlagen")] ValidationFailed = 1014,
        [Description("Validierung abweichend")] ValidationMismatch = 1015,
        [Description("Lizenz nicht gefunden")] LicenseNotFound = 1016,
        [Description("Lizenz nicht freigeschaltet")] LicenseNotActivated = 1017,
        [Description("Lizenz keinem Benutzer zugewiesen")] LicenseNotAssignedToUser = 1018,
        [Description("Lizenz zugewiesen, aber nicht freigeschaltet")] LicenseAssignedToUserNotActivated = 1019,
        [Description("Bestellung fehlgeschlagen")] OrderFailed = 1020,
        [Description("Kündigung fehlgeschlagen")] CancelFailed = 1021,
        [Description("Verarbeitung fehlgeschlagen")] ProcessFailed = 1022
    }

    /// <summary>
    /// Same codes under the name that HTTP-minded callers use.
    /// </summary>
    public static class Http
    {
        public static class StatusCode
        {
            /// <summary>
            /// A const, so callers compile in the value; it always equals
            /// CareResponseStatus.Success (200).
            /// </summary>
            public const CareResponseStatus Ok = CareResponseStatus.Success;
        }
    }

    /// <summary>
    /// Base of every response type; each derived class adds the payload of one call. Status and
    /// ErrorCode are separate fields, and neither is derived from the other here.
    /// </summary>
    public class CareResult
    {
        public CareResponseStatus Status { get; set; }
        public int ErrorCode { get; set; }
        public string Message { get; set; }
    }

    public class CareRegistration : CareResult
    {
        public string FacilityId { get; set; }
    }

    public class CareLogin : CareResult
    {
        public string FacilityId { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    public class CareGetLicense : CareResult
    {
        public CareLicense License { get; set; }
    }

    public class CareGetFacility : CareResult
    {
        public CareFacility Facility { get; set; }
    }

    public class CareGetPartners : CareResult
    {
        public List<CarePartner> Partners { get; set; }
    }

    public class CareGetAccountSystems : CareResult
    {
        public List<CareAccountSystem> Systems { get; set; }
    }

    public class CareGetOrderLicenses : CareResult
    {
        public List<CareOrderLicense> Licenses { get; set; }
    }

    public class CareGetOrderModules : CareResult
    {
        public List<CareModule> Modules { get; set; }
    }

    public class CarePostOrder : CareResult
    {
        public string OrderNumber { get; set; }
    }

    public class CarePostCancellation : CareResult
    {
        public string CancellationNumber { get; set; }
    }
}
