using System;
using System.Net.Http;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using GalsavanData.Ti.Results;
using Newtonsoft.Json.Linq;
using ValbeRia.Rest;

namespace GalsavanData.Ti
{
    /// <summary>
    /// Client of the easyTI REST service, which drives the TI connector, its card terminals and the
    /// e-prescription server. Every call sends the current login as basic authentication; an
    /// answer that is not successful raises a RestException with its status code and body.
    /// </summary>
    public class TiClient : RestClientBase
    {
        /// <summary>
        /// The address is checked before the base constructor receives it, so a malformed or
        /// relative address fails here with an ArgumentException.
        /// </summary>
        public TiClient(string baseUrl, TiConnectionData connectionData)
            : base(ValidUrl(baseUrl))
        {
            ConnectionData = connectionData ?? throw new ArgumentNullException(nameof(connectionData));
        }

        public TiConnectionData ConnectionData { get; }

        /// <summary>
        /// Any exception counts as no connection, including a RestException for a status that is
        /// not successful. The status data itself is discarded.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                GetConnectorStatus();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The body is parsed as plain JSON rather than as a TiResult, and the top-level "version"
        /// field is read. The result is null when that field is absent.
        /// </summary>
        public string GetEasyTiVersion() => JObject.Parse(Send(HttpMethod.Get, "api/v1/version", null)).Value<string>("version");

        public TiResult<TiConnectorStatus> GetConnectorStatus() => Call<TiResult<TiConnectorStatus>>(HttpMethod.Get, "api/v1/connector/status");

        public TiResults<TiCardInfo> GetCardInfos() => Call<TiResults<TiCardInfo>>(HttpMethod.Get, "api/v1/cards");

        /// <summary>
        /// An answer without data yields default(TiPinStatus), which is Verified, because it is the
        /// first member.
        /// </summary>
        public TiPinStatus GetPinStateByCardHandleAndPinType(string cardHandle, TiPinType pinType) =>
            Call<TiResult<TiPinStatus>>(HttpMethod.Get, $"api/v1/cards/{Escape(cardHandle)}/pins/{pinType}").Data;

        /// <summary>
        /// Starts the PIN verification at the card terminal; the PIN is typed in there, never here.
        /// </summary>
        public TiPinOperationResult VerifyPinByCardHandleAndPinType(string cardHandle, TiPinType pinType) =>
            Call<TiResult<TiPinOperationResult>>(HttpMethod.Post, $"api/v1/cards/{Escape(cardHandle)}/pins/{pinType}/verify").Data;

        public TiComfortSignatureStatus GetComfortSignatureStatus(string cardHandle) =>
            Call<TiResult<TiComfortSignatureStatus>>(HttpMethod.Get, $"api/v1/cards/{Escape(cardHandle)}/comfortsignature").Data;

        public TiComfortSignatureStatus ActivateComfortSignature(string cardHandle) =>
            Call<TiResult<TiComfortSignatureStatus>>(HttpMethod.Post, $"api/v1/cards/{Escape(cardHandle)}/comfortsignature/activate").Data;

        /// <summary>
        /// Asks whether the module EREZ_CRE for creating e-prescriptions is present; returns
        /// easyTI's answer text.
        /// </summary>
        public string CanCreateERecipe() => Call<TiResult<string>>(HttpMethod.Get, "api/v1/modules/EREZ_CRE").Data;

        public TiOrganization CreateOrganization(TiOrganization organization) =>
            Call<TiResult<TiOrganization>>(HttpMethod.Post, "api/v1/organizations", organization).Data;

        public TiOrganization UpdateOrganization(TiOrganization organization) =>
            Call<TiResult<TiOrganization>>(HttpMethod.Put, $"api/v1/organizations/{Escape(organization.Guid)}", organization).Data;

        /// <summary>
        /// Returns the Telematik-ID of the organisation stored for the BSNR.
        /// </summary>
        public string OrganizationByBsnr(string bsnr) =>
            Call<TiResult<TiOrganization>>(HttpMethod.Get, $"api/v1/organizations?bsnr={Escape(bsnr)}").Data?.TelematikId;

        public TiOrganization OrganizationByTelematikId(string telematikId) =>
            Call<TiResult<TiOrganization>>(HttpMethod.Get, $"api/v1/organizations?telematikId={Escape(telematikId)}").Data;

        public TiPractitioner CreatePractitioner(TiPractitioner practitioner) =>
            Call<TiResult<TiPractitioner>>(HttpMethod.Post, "api/v1/practitioners", practitioner).Data;

        public TiPractitioner UpdatePractitioner(TiPractitioner practitioner) =>
            Call<TiResult<TiPractitioner>>(HttpMethod.Put, $"api/v1/practitioners/{Escape(practitioner.Guid)}", practitioner).Data;

        public TiPractitioner PractitionerByTelematikId(string telematikId) =>
            Call<TiResult<TiPractitioner>>(HttpMethod.Get, $"api/v1/practitioners?telematikId={Escape(telematikId)}").Data;

        public TiResult<TiDocumentWithContent> CreateErpEntireDocument(TiErpEntireDocument document) =>
            Call<TiResult<TiDocumentWithContent>>(HttpMethod.Post, "api/v1/erp/documents", document);

        public TiResults<TiDocumentWithContent> SignStatelessDocuments(TiDocumentWithContent[] documents) =>
            Call<TiResults<TiDocumentWithContent>>(HttpMethod.Post, "api/v1/erp/documents/sign", documents);

        public TiResults<TiDocumentWithContent> TransmitStatelessDocuments(TiDocumentWithContent[] documents) =>
            Call<TiResults<TiDocumentWithContent>>(HttpMethod.Post, "api/v1/erp/documents/transmit", documents);

        public TiResults<TiDocumentWithContent> RevokeStatelessDocument(TiDocumentWithContent[] documents) =>
            Call<TiResults<TiDocumentWithContent>>(HttpMethod.Post, "api/v1/erp/documents/revoke", documents);

        /// <summary>
        /// The prescription as HTML, as the patient would see it.
        /// </summary>
        public string GetStatelessDocumentPreview(TiDocumentWithContent document) => Send(HttpMethod.Post, "api/v1/erp/documents/preview", document);

        /// <summary>
        /// The patient printout of the transmitted prescriptions as one PDF.
        /// </summary>
        public byte[] PdfStatelessDocument(TiDocumentWithContent[] documents) =>
            Call<TiResult<byte[]>>(HttpMethod.Post, "api/v1/erp/documents/pdf", documents).Data;

        /// <summary>
        /// The credentials are read from ConnectionData on every call, so the login current at call
        /// time is used. The call blocks until the asynchronous send completes.
        /// </summary>
        private T Call<T>(HttpMethod method, string path, object body = null)
        {
            SetBasicAuthentication(ConnectionData.Username, ConnectionData.Password);
            return SendAsync<T>(method, path, body).GetAwaiter().GetResult();
        }

        private string Send(HttpMethod method, string path, object body)
        {
            SetBasicAuthentication(ConnectionData.Username, ConnectionData.Password);
            return SendAsync(method, path, body).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists.
        /// </summary>
        private static string ValidUrl(string baseUrl)
        {
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            {
                throw new ArgumentException("Die Adresse von easyTI ist ungültig.", nameof(baseUrl));
            }
            return baseUrl;
        }

        /// <summary>
        /// Null becomes an empty segment or query value. Reserved characters are percent-encoded,
        /// so "a/b" is sent as "a%2Fb" and cannot add a path level.
        /// </summary>
        private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);
    }
}
