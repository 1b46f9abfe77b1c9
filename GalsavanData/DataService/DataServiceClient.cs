using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValbeRia.Cache;
using ValbeRia.Rest;

namespace GalsavanData.DataService
{
    /// <summary>
    /// Client of the drug-data service "Pro" (products, packages, catalogues, house list, aids,
    /// DiGA, medication plans) and of the Medic server (interactions, AMTS, Vigie A, red-hand
    /// letters, documents that need a Medic session). JSON over HTTP; an answer that is not
    /// successful raises a DataServiceException when the service names an error code, otherwise a
    /// RestException with its status and body.
    /// </summary>
    public sealed class DataServiceClient
    {
        private static readonly TimeSpan CatalogLifetime = TimeSpan.FromHours(12);
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(5);

        private readonly HttpClient _Http;
        private readonly ICacheProvider _Cache;

        public string ProUrl { get; }
        public string MedicUrl { get; }
        public string MedicPartnerId { get; }
        public string VidalUrl { get; }
        public string VidalToken { get; }

        /// <summary>
        /// Name of the Windows service that runs the Pro data service.
        /// </summary>
        public string ProServiceName => "GalsavanPro";

        public DataServiceClient(string proUrl, string medicUrl, string medicPartnerId, string vidalUrl, string vidalToken, ICacheProvider cacheProvider)
        {
            // A missing address is kept, so that the calls fail as "not reachable" and the program
            // can show its data service error instead of having no client.
            ProUrl = (proUrl ?? "").TrimEnd('/') + "/";
            MedicUrl = string.IsNullOrWhiteSpace(medicUrl) ? ProUrl : medicUrl.TrimEnd('/') + "/";
            MedicPartnerId = medicPartnerId;
            VidalUrl = vidalUrl;
            VidalToken = vidalToken;
            _Cache = cacheProvider ?? new MemoryCacheProvider();
            _Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        #region Status and meta data

        /// <summary>
        /// Asks the service for its state; no answer (or an error) means NotAvailable.
        /// </summary>
        public DataServiceClientAvailability TestConnection()
        {
            try
            {
                var status = Read<JObject>(Send(HttpMethod.Get, ProUrl, "status", null, StatusTimeout));
                return status.Value<string>("Status") == "Ready" ? DataServiceClientAvailability.Available : DataServiceClientAvailability.Initializing;
            }
            catch (Exception)
            {
                return DataServiceClientAvailability.NotAvailable;
            }
        }

        public GalsavanProMetaData GetMetaData()
        {
            return Cached("metadata", () => Get<GalsavanProMetaData>(ProUrl, "metadata"));
        }

        /// <summary>
        /// True when the HÄVG (HZV) part of the service answers.
        /// </summary>
        public bool HaevgTestConnection()
        {
            try
            {
                return Read<JObject>(Send(HttpMethod.Get, ProUrl, "haevg/status", null, StatusTimeout)).Value<bool>("Online");
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Products and packages

        /// <summary>
        /// Free-text product search, optionally limited to an ATC or ICD code.
        /// </summary>
        public GalsavanProductCollection SearchProducts(string text, string atcCode = null, string icdCode = null, int? iknr = null, bool showSamplePackages = false)
        {
            return Get<GalsavanProductCollection>(ProUrl, "products/search" + Query(("text", text), ("atc", atcCode), ("icd", icdCode), ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString())));
        }

        public GalsavanProductCollection GetProductsByPzn(string[] pzns, int? iknr = null)
        {
            return Get<GalsavanProductCollection>(ProUrl, "products" + Query(Many("pzn", pzns).Append(("iknr", Iknr(iknr))).ToArray()));
        }

        public GalsavanProductThin[] GetThinProductsById(int[] productIds, int? iknr, string bsnr, string lanr, bool showSamplePackages = false)
        {
            return Get<GalsavanProductThin[]>(ProUrl, "products/thin" + Query(Many("id", productIds).Concat(ThinArguments(iknr, bsnr, lanr, showSamplePackages)).ToArray()));
        }

        public GalsavanProductThin[] GetThinProductsByPzn(string[] pzns, int? iknr, string bsnr, string lanr, bool showSamplePackages = false)
        {
            return Get<GalsavanProductThin[]>(ProUrl, "products/thin" + Query(Many("pzn", pzns).Concat(ThinArguments(iknr, bsnr, lanr, showSamplePackages)).ToArray()));
        }

        public GalsavanProductPackageCollection GetPackagesById(int[] packageIds, int? iknr, bool showSamplePackages, int? maxCount = null)
        {
            return Get<GalsavanProductPackageCollection>(ProUrl, "packages" + Query(Many("id", packageIds).Concat(new[] { ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString()), ("max", maxCount?.ToString()) }).ToArray()));
        }

        public GalsavanProductPackageCollection GetPackagesByPzn(string[] pzns, int? iknr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(ProUrl, "packages" + Query(Many("pzn", pzns).Concat(new[] { ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString()) }).ToArray()));
        }

        /// <summary>
        /// Packages containing a molecule: any one of singleMoleculeIds, or all of multipleMoleculeIds.
        /// </summary>
        public GalsavanProductPackageCollection GetPackagesByMolecule(int[] singleMoleculeIds, int[] multipleMoleculeIds, int? iknr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(ProUrl, "packages/by-molecule" + Query(Many("single", singleMoleculeIds).Concat(Many("multiple", multipleMoleculeIds)).Concat(new[] { ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString()) }).ToArray()));
        }

        public GalsavanProductPackageCollection GetPackagesByCatalogEntry(string atcCode, string icdCode, int? iknr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(ProUrl, "packages/by-catalog" + Query(("atc", atcCode), ("icd", icdCode), ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString())));
        }

        /// <summary>
        /// Packages of the product's price comparison group (same group 2), cheapest first.
        /// </summary>
        public GalsavanProductPackageCollection GetPriceComparisonPackages(string pzn, int? iknr)
        {
            return Get<GalsavanProductPackageCollection>(ProUrl, "packages/price-comparison" + Query(("pzn", pzn), ("iknr", Iknr(iknr))));
        }

        public string[] GetProductSearchAutoComplete()
        {
            return Get<string[]>(ProUrl, "autocomplete/products");
        }

        public GalsavanMoleculeCollection GetMolecules(string searchText)
        {
            return Get<GalsavanMoleculeCollection>(ProUrl, "molecules" + Query(("text", searchText)));
        }

        public GalsavanProductSubGroupCollection GetProductSubGroups()
        {
            return Cached("product-subgroups", () => Get<GalsavanProductSubGroupCollection>(ProUrl, "product-subgroups"));
        }

        public GalsavanInsuranceCompanyGroupCollection GetInsuranceCompanyGroups()
        {
            return Cached("insurance-groups", () => Get<GalsavanInsuranceCompanyGroupCollection>(ProUrl, "insurance-groups"));
        }

        #endregion

        #region Catalogues

        public GalsavanCatalogEntryCollection GetAtcCatalog()
        {
            return Cached("catalog/atc", () => Get<GalsavanCatalogEntryCollection>(ProUrl, "catalogs/atc"));
        }

        public GalsavanCatalogEntryCollection GetIcdCatalog()
        {
            return Cached("catalog/icd", () => Get<GalsavanCatalogEntryCollection>(ProUrl, "catalogs/icd"));
        }

        public string[] GetAtcSearchAutoComplete()
        {
            return Get<string[]>(ProUrl, "autocomplete/atc");
        }

        public string[] GetIcdSearchAutoComplete()
        {
            return Get<string[]>(ProUrl, "autocomplete/icd");
        }

        public GalsavanDigaCollection GetAllDigas()
        {
            return Get<GalsavanDigaCollection>(ProUrl, "digas");
        }

        public GalsavanHaevgAuxiliaryGroupCollection GetHaevgAuxiliaryTree(int startIndex, int maxIndex, bool onlyCount)
        {
            return Get<GalsavanHaevgAuxiliaryGroupCollection>(ProUrl, "hmv/tree" + Query(("start", startIndex.ToString()), ("max", maxIndex.ToString()), ("onlyCount", onlyCount.ToString())));
        }

        /// <summary>
        /// The IWW tree (indication, sub-indication, molecules) of the BSNR's KV region; error code 8
        /// when there is none.
        /// </summary>
        public GalsavanIwwIndicationCollection GetIwwTree(string bsnr)
        {
            return Get<GalsavanIwwIndicationCollection>(ProUrl, "iww/" + Uri.EscapeDataString(bsnr ?? ""));
        }

        #endregion

        #region Documents

        public GalsavanDocumentCollection GetDocuments(int documentId, string pzn, GalsavanDocumentType type, string medicSessionId)
        {
            return Get<GalsavanDocumentCollection>(ProUrl, "documents/" + documentId + Query(("pzn", pzn), ("type", type.ToString()), ("session", medicSessionId)));
        }

        /// <summary>
        /// A file of the given category (TH, REG7, REG12, REG101), e.g. an AMR attachment.
        /// </summary>
        public byte[] GetBinary(string binaryTypeCode, string fileName)
        {
            return Send(HttpMethod.Get, ProUrl, "binaries/" + Uri.EscapeDataString(binaryTypeCode) + "/" + Uri.EscapeDataString(fileName ?? ""), null).Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        #endregion

        #region House list

        public GalsavanProductPackageCollection GetPackagesHouseList(int businessUnitId, string bsnr, string lanr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(ProUrl, $"houselist/{businessUnitId}/packages" + Query(("bsnr", bsnr), ("lanr", lanr), ("samples", showSamplePackages.ToString())));
        }

        public GalsavanHouseList GetHouseListEntries(int businessUnitId)
        {
            return Get<GalsavanHouseList>(ProUrl, $"houselist/{businessUnitId}");
        }

        public GalsavanHouseListChangeLogCollection GetHouselistChangeLog(int businessUnitId)
        {
            return Get<GalsavanHouseListChangeLogCollection>(ProUrl, $"houselist/{businessUnitId}/changelog");
        }

        public void AddHouseListPackages(int businessUnitId, int[] packageIds)
        {
            Post<JToken>(ProUrl, $"houselist/{businessUnitId}/packages", new { PackageIds = packageIds });
        }

        public void AddHouseListPzns(int businessUnitId, string[] pzns)
        {
            Post<JToken>(ProUrl, $"houselist/{businessUnitId}/pzns", new { Pzns = pzns });
        }

        public void DeleteHouseListPackages(int businessUnitId, int[] packageIds)
        {
            Post<JToken>(ProUrl, $"houselist/{businessUnitId}/packages/delete", new { PackageIds = packageIds });
        }

        public void DeleteHouseList(int businessUnitId)
        {
            Send(HttpMethod.Delete, ProUrl, $"houselist/{businessUnitId}", null);
        }

        #endregion

        #region Alternatives

        public GalsavanAmrCollection GetAmr(int productId)
        {
            return Get<GalsavanAmrCollection>(ProUrl, $"products/{productId}/amr");
        }

        public GalsavanArvCollection GetArv(int productId, string bsnr, string lanr)
        {
            return Get<GalsavanArvCollection>(ProUrl, $"products/{productId}/arv" + Query(("bsnr", bsnr), ("lanr", lanr)));
        }

        /// <summary>
        /// Release management: the cheaper package the service proposes instead of the given one.
        /// An unreachable service gives the status ServiceOffline instead of an error.
        /// </summary>
        public RmAlternativePackagesResult GetRmAlternativePackages(int packageId, int? iknr)
        {
            try
            {
                return Get<RmAlternativePackagesResult>(ProUrl, $"packages/{packageId}/rm-alternatives" + Query(("iknr", Iknr(iknr))));
            }
            catch (RestException)
            {
                return new RmAlternativePackagesResult { Status = GalsavanRmStatusCode.ServiceOffline, Packages = new GalsavanProductPackageCollection() };
            }
        }

        public GalsavanHaevgSubstitutionPackageCollection GetHaevgSubstitutionPackages(string pzn, string contractId, int? iknr)
        {
            return Get<GalsavanHaevgSubstitutionPackageCollection>(ProUrl, "haevg/substitutions" + Query(("pzn", pzn), ("contract", contractId), ("iknr", Iknr(iknr))));
        }

        public GalsavanHaevgPackageDataResult GetHaevgPackageData(int packageId, string contractId, int? iknr)
        {
            return Get<GalsavanHaevgPackageDataResult>(ProUrl, $"haevg/packages/{packageId}" + Query(("contract", contractId), ("iknr", Iknr(iknr))));
        }

        #endregion

        #region Medication plan

        /// <summary>
        /// Decodes the data matrix contents of a federal medication plan (BMP); PZNs the database
        /// does not know are returned in unknownPzns.
        /// </summary>
        public GalsavanMedPlan DecodeMedPlan(string[] codes, out string[] unknownPzns)
        {
            return Decode(codes, false, out unknownPzns);
        }

        /// <summary>
        /// As DecodeMedPlan, for the electronic medication plan (eMP, AMTS namespace).
        /// </summary>
        public GalsavanMedPlan DecodeEMedPlan(string[] codes, out string[] unknownPzns)
        {
            return Decode(codes, true, out unknownPzns);
        }

        /// <summary>
        /// Has the service encode the plan: the data matrix contents per printed page, the same for the
        /// eMP, and the printable PDF.
        /// </summary>
        public GalsavanMedPlanDocument CreateMedPlanDocument(GalsavanMedPlan medPlan)
        {
            return Post<GalsavanMedPlanDocument>(ProUrl, "medplan/encode", medPlan ?? throw new ArgumentNullException(nameof(medPlan)));
        }

        private GalsavanMedPlan Decode(string[] codes, bool electronic, out string[] unknownPzns)
        {
            var result = Post<JObject>(ProUrl, "medplan/decode", new { Codes = codes, Electronic = electronic });
            unknownPzns = result["UnknownPzns"]?.ToObject<string[]>() ?? new string[0];
            return result["MedPlan"]?.ToObject<GalsavanMedPlan>();
        }

        #endregion

        #region Medic

        /// <summary>
        /// Opens a Medic session for the user; the returned id is passed to the Medic calls.
        /// </summary>
        public string CreateMedicSession(string userName, string password)
        {
            var result = Post<JObject>(MedicUrl, "sessions", new { UserName = userName, Password = password, PartnerId = MedicPartnerId });
            return result.Value<string>("SessionId");
        }

        /// <summary>
        /// Interactions between the products, at least as severe as minimumSeverity.
        /// </summary>
        public GalsavanInteraction[] GetInteractions(string medicSessionId, int[] productIds, GalsavanInteractionSeverity minimumSeverity)
        {
            return Post<GalsavanInteraction[]>(MedicUrl, "interactions", new { SessionId = medicSessionId, PartnerId = MedicPartnerId, ProductIds = productIds, MinimumSeverity = minimumSeverity });
        }

        /// <summary>
        /// The AMTS service's medical-device declaration; false when it cannot be read.
        /// </summary>
        public bool GetAmtsMetadata(string medicSessionId, out GalsavanAmtsMetadataEntry name, out GalsavanAmtsMetadataEntry value, out GalsavanAmtsMetadataEntry medProductCategoryInfo, out GalsavanAmtsMetadataEntry referenceLibraryInfo, out GalsavanAmtsMetadataEntry classification, out GalsavanAmtsMetadataEntry classificationRule, out GalsavanAmtsMetadataEntry classificationScope)
        {
            name = value = medProductCategoryInfo = referenceLibraryInfo = classification = classificationRule = classificationScope = null;
            try
            {
                var entries = Get<Dictionary<string, GalsavanAmtsMetadataEntry>>(MedicUrl, "amts/metadata" + Query(("session", medicSessionId), ("partner", MedicPartnerId)));
                GalsavanAmtsMetadataEntry Entry(string key) => entries.TryGetValue(key, out var entry) ? entry : throw new DataServiceException(DataServiceException.NoDataErrorCode, key + " fehlt.");
                name = Entry("Name");
                value = Entry("Value");
                medProductCategoryInfo = Entry("MedProductCategoryInfo");
                referenceLibraryInfo = Entry("ReferenceLibraryInfo");
                classification = Entry("Classification");
                classificationRule = Entry("ClassificationRule");
                classificationScope = Entry("ClassificationScope");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public VigieA GetVigieA(string medicSessionId, string gtin)
        {
            return Get<VigieA>(MedicUrl, "vigiea" + Query(("session", medicSessionId), ("partner", MedicPartnerId), ("gtin", gtin)));
        }

        public GalsavanRedHandLetterCollection GetRedHandLetters(string medicSessionId)
        {
            return Get<GalsavanRedHandLetterCollection>(MedicUrl, "redhandletters" + Query(("session", medicSessionId), ("partner", MedicPartnerId)));
        }

        #endregion

        #region HTTP

        private T Cached<T>(string key, Func<T> load)
        {
            if (_Cache.TryGet(key, out T value))
            {
                return value;
            }
            value = load();
            _Cache.Set(key, value, CatalogLifetime);
            return value;
        }

        private static string Iknr(int? iknr) => iknr > 0 ? iknr.ToString() : null;

        private static IEnumerable<(string, string)> ThinArguments(int? iknr, string bsnr, string lanr, bool showSamplePackages)
        {
            return new[] { ("iknr", Iknr(iknr)), ("bsnr", bsnr), ("lanr", lanr), ("samples", showSamplePackages.ToString()) };
        }

        private static IEnumerable<(string, string)> Many<TValue>(string name, IEnumerable<TValue> values)
        {
            return (values ?? Enumerable.Empty<TValue>()).Select(value => (name, value?.ToString()));
        }

        private static string Query(params (string Name, string Value)[] arguments)
        {
            var parts = arguments.Where(argument => argument.Value != null).Select(argument => argument.Name + "=" + Uri.EscapeDataString(argument.Value)).ToArray();
            return parts.Length == 0 ? "" : "?" + string.Join("&", parts);
        }

        private T Get<T>(string baseUrl, string path)
        {
            return Read<T>(Send(HttpMethod.Get, baseUrl, path, null));
        }

        private T Post<T>(string baseUrl, string path, object body)
        {
            return Read<T>(Send(HttpMethod.Post, baseUrl, path, body));
        }

        private static T Read<T>(HttpResponseMessage response)
        {
            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Sends the request and checks the answer; no connection gives a RestException with status 0.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string baseUrl, string path, object body, TimeSpan? timeout = null)
        {
            if (!Uri.TryCreate(baseUrl + path, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                throw new RestException(method.Method, null, 0, null, new UriFormatException($"Die Adresse '{baseUrl}' des Datendienstes ist ungültig."));
            }
            var request = new HttpRequestMessage(method, uri);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response;
            try
            {
                using var cancellation = new CancellationTokenSource(timeout ?? _Http.Timeout);
                response = _Http.Send(request, cancellation.Token);
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException)
            {
                throw new RestException(method.Method, request.RequestUri, 0, null, exception);
            }
            if (!response.IsSuccessStatusCode)
            {
                var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var errorCode = TryReadErrorCode(content, out var message);
                if (errorCode != null)
                {
                    throw new DataServiceException(errorCode.Value, message ?? $"Der Datendienst meldet den Fehler {errorCode}.");
                }
                throw new RestException(method.Method, request.RequestUri, (int)response.StatusCode, content);
            }
            return response;
        }

        private static int? TryReadErrorCode(string content, out string message)
        {
            message = null;
            try
            {
                var error = JObject.Parse(content);
                message = error.Value<string>("Message");
                return error.Value<int?>("ErrorCode");
            }
            catch (JsonException)
            {
                return null;
            }
        }

        #endregion
    }
}
