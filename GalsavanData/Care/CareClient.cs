using System;
using System.Net.Http;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ValbeRia.Json;
using ValbeRia.Rest;

namespace GalsavanData.Care
{
    /// <summary>
    /// Answer codes of the care server under the names the licence screens use.
    /// </summary>
    public static class CareResponseCode
    {
        public const CareResponseStatus Success = CareResponseStatus.Success;
        public const CareResponseStatus LicenseIsWaitingForActivation = CareResponseStatus.LicenseNotActivated;
    }

    public static class CareStatusCode
    {
        public const CareResponseStatus Success = CareResponseStatus.Success;
    }

    /// <summary>
    /// Client of the care server: account registration and login, facility, partners, licence
    /// offers, orders, cancellations, the facility's licence and its registered systems. The
    /// server answers every call with a result object carrying Status, ErrorCode and Message;
    /// refusals come as error HTTP statuses with such a body and are returned, not thrown. A
    /// failed connection raises a RestException (status 0).
    /// </summary>
    public class CareClient : RestClientBase
    {
        public CareClient(string careUrl, string hardwareId)
            : base(careUrl ?? throw new ArgumentNullException(nameof(careUrl)))
        {
            HardwareId = hardwareId;
            Headers.Add("X-Hardware-Id", hardwareId ?? string.Empty);
        }

        public string HardwareId { get; }

        public string RefreshToken { get; private set; }

        public bool IsServerAvailable()
        {
            try
            {
                SendAsync(HttpMethod.Get, "api/status", null).GetAwaiter().GetResult();
                return true;
            }
            catch (RestException)
            {
                return false;
            }
        }

        public CareRegistration Registration(CareFacility facility, CareAccount account) =>
            Call<CareRegistration>(HttpMethod.Post, "api/registration", new { Facility = facility, Account = account });

        /// <summary>
        /// Logs in; later calls carry the access token it returns.
        /// </summary>
        public CareLogin Login(string email, string password) => Accept(Call<CareLogin>(HttpMethod.Post, "api/login", new { Email = email, Password = password }));

        /// <summary>
        /// Logs in again with the refresh token of an earlier login, as Login does.
        /// </summary>
        public CareLogin Refresh(string refreshToken) => Accept(Call<CareLogin>(HttpMethod.Post, "api/refresh", new { RefreshToken = refreshToken }));

        private CareLogin Accept(CareLogin result)
        {
            if (result.Status == CareResponseStatus.Success)
            {
                SetBearerToken(result.AccessToken);
                RefreshToken = result.RefreshToken;
            }
            return result;
        }

        public CareGetPartners GetPartners() => Call<CareGetPartners>(HttpMethod.Get, "api/partners");

        public CareGetFacility GetFacility(string facilityId) => Call<CareGetFacility>(HttpMethod.Get, $"api/facilities/{Escape(facilityId)}");

        public CareResult UpdateFacility(CareFacility facility, string facilityId) => Call<CareResult>(HttpMethod.Put, $"api/facilities/{Escape(facilityId)}", facility);

        public CareGetAccountSystems GetAccountSystems(string facilityId) => Call<CareGetAccountSystems>(HttpMethod.Get, $"api/facilities/{Escape(facilityId)}/systems");

        public CareResult AddAccountSystem(string facilityId, CareAccountSystem system) => Call<CareResult>(HttpMethod.Post, $"api/facilities/{Escape(facilityId)}/systems", system);

        public CareResult UpdateAccountSystem(string facilityId, CareAccountSystem system) => Call<CareResult>(HttpMethod.Put, $"api/facilities/{Escape(facilityId)}/systems/{Escape(system.Id)}", system);

        public CareResult DeleteAccountSystem(string facilityId, CareAccountSystem system) => Call<CareResult>(HttpMethod.Delete, $"api/facilities/{Escape(facilityId)}/systems/{Escape(system.Id)}", null);

        /// <summary>
        /// The facility's licence; with a hardware id the server also checks that this system is
        /// registered for it.
        /// </summary>
        public CareGetLicense GetLicense(string facilityId, string hardwareId)
        {
            var path = $"api/facilities/{Escape(facilityId)}/license";
            return Call<CareGetLicense>(HttpMethod.Get, hardwareId == null ? path : path + "?hardwareId=" + Escape(hardwareId));
        }

        public CareGetOrderLicenses GetOrderLicenses() => Call<CareGetOrderLicenses>(HttpMethod.Get, "api/order/licenses");

        public CareGetOrderModules GetOrderModules() => Call<CareGetOrderModules>(HttpMethod.Get, "api/order/modules");

        public CarePostOrder PostOrder(CareOrder order) => Call<CarePostOrder>(HttpMethod.Post, "api/orders", order);

        public CarePostCancellation PostCancellation(CareCancellation cancellation) => Call<CarePostCancellation>(HttpMethod.Post, "api/cancellations", cancellation);

        private T Call<T>(HttpMethod method, string path, object body = null) where T : CareResult, new()
        {
            string content;
            int httpStatus = 200;
            try
            {
                content = SendAsync(method, path, body).GetAwaiter().GetResult();
            }
            catch (RestException ex) when (ex.ResponseStatusCode != 0)
            {
                content = ex.ResponseContent;
                httpStatus = ex.ResponseStatusCode;
            }
            T result = null;
            try
            {
                result = string.IsNullOrWhiteSpace(content) ? null : JSerialize.Deserialize<T>(content);
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            if (result == null || (httpStatus != 200 && result.Status == CareResponseStatus.Success))
            {
                // No readable answer: the HTTP status alone decides.
                result = new T
                {
                    Status = httpStatus == 200 ? CareResponseStatus.ProcessFailed : httpStatus == 401 ? CareResponseStatus.Unauthorized : CareResponseStatus.ProcessFailed,
                    ErrorCode = httpStatus,
                    Message = $"Der Care-Server antwortete mit Status {httpStatus}."
                };
            }
            return result;
        }

        private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);
    }
}
