using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValbeRia.Cache;
using ValbeRia.Rest;
using R4 = ValbeRia.Fhir.Entities.R4;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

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

        private readonly JsonHttp _Pro;
        private readonly JsonHttp _Medic;
        private readonly ICacheProvider _Cache;

        public string ProUrl { get; }
        public string MedicUrl { get; }
        public string MedicPartnerId { get; }

        /// <summary>
        /// Name of the Windows service that runs the Pro data service.
        /// </summary>
        public string ProServiceName => "GALRAVIO-Pharmindex-Pro-data4doc";

        public DataServiceClient(string proUrl, string medicUrl, string medicPartnerId, string vidalUrl, string vidalToken, ICacheProvider cacheProvider)
        {
            // A missing address is kept, so that the calls fail as "not reachable" and the program
            // can show its data service error instead of having no client.
            ProUrl = (proUrl ?? "").TrimEnd('/') + "/";
            MedicUrl = string.IsNullOrWhiteSpace(medicUrl) ? ProUrl : medicUrl.TrimEnd('/') + "/";
            MedicPartnerId = medicPartnerId;
            _Cache = cacheProvider ?? new MemoryCacheProvider();
            _Pro = new JsonHttp(ProUrl, TimeSpan.FromSeconds(60)) { Name = "ProClient" };
            _Medic = new JsonHttp(MedicUrl, TimeSpan.FromSeconds(60)) { Name = "MedicClient" };
        }

        #region Status and meta data

        /// <summary>
        /// Asks the service for its state; no answer (or an error) means NotAvailable.
        /// </summary>
        public DataServiceClientAvailability TestConnection()
        {
            try
            {
                var status = Get<JObject>(_Pro, "status", StatusTimeout);
                return status.Value<string>("Status") == "Ready" ? DataServiceClientAvailability.Available : DataServiceClientAvailability.Initializing;
            }
            catch (Exception)
            {
                return DataServiceClientAvailability.NotAvailable;
            }
        }

        public GalsavanProMetaData GetMetaData()
        {
            return Cached("metadata", () => Get<GalsavanProMetaData>(_Pro, "metadata"));
        }

        /// <summary>
        /// True when the HÄVG (HZV) part of the service answers.
        /// </summary>
        public bool HaevgTestConnection()
        {
            try
            {
                return Get<JObject>(_Pro, "haevg/status", StatusTimeout).Value<bool>("Online");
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
            return Get<GalsavanProductCollection>(_Pro, "products/search" + Query(("text", text), ("atc", atcCode), ("icd", icdCode), ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString())));
        }

        public GalsavanProductCollection GetProductsByPzn(string[] pzns, int? iknr = null)
        {
            return Get<GalsavanProductCollection>(_Pro, "products" + Query(Many("pzn", pzns).Append(("iknr", Iknr(iknr))).ToArray()));
        }

        public GalsavanProductThin[] GetThinProductsById(int[] productIds, int? iknr, string bsnr, string lanr, bool showSamplePackages = false)
        {
            return Get<GalsavanProductThin[]>(_Pro, "products/thin" + Query(Many("id", productIds).Concat(ThinArguments(iknr, bsnr, lanr, showSamplePackages)).ToArray()));
        }

        public GalsavanProductThin[] GetThinProductsByPzn(string[] pzns, int? iknr, string bsnr, string lanr, bool showSamplePackages = false)
        {
            return Get<GalsavanProductThin[]>(_Pro, "products/thin" + Query(Many("pzn", pzns).Concat(ThinArguments(iknr, bsnr, lanr, showSamplePackages)).ToArray()));
        }

        public GalsavanProductPackageCollection GetPackagesById(int[] packageIds, int? iknr, bool showSamplePackages, int? maxCount = null)
        {
            return Get<GalsavanProductPackageCollection>(_Pro, "packages" + Query(Many("id", packageIds).Concat(new[] { ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString()), ("max", maxCount?.ToString()) }).ToArray()));
        }

        public GalsavanProductPackageCollection GetPackagesByPzn(string[] pzns, int? iknr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(_Pro, "packages" + Query(Many("pzn", pzns).Concat(new[] { ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString()) }).ToArray()));
        }

        /// <summary>
        /// Packages containing a molecule: any one of singleMoleculeIds, or all of multipleMoleculeIds.
        /// </summary>
        public GalsavanProductPackageCollection GetPackagesByMolecule(int[] singleMoleculeIds, int[] multipleMoleculeIds, int? iknr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(_Pro, "packages/by-molecule" + Query(Many("single", singleMoleculeIds).Concat(Many("multiple", multipleMoleculeIds)).Concat(new[] { ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString()) }).ToArray()));
        }

        public GalsavanProductPackageCollection GetPackagesByCatalogEntry(string atcCode, string icdCode, int? iknr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(_Pro, "packages/by-catalog" + Query(("atc", atcCode), ("icd", icdCode), ("iknr", Iknr(iknr)), ("samples", showSamplePackages.ToString())));
        }

        /// <summary>
        /// Packages of the product's price comparison group (same group 2), cheapest first.
        /// </summary>
        public GalsavanProductPackageCollection GetPriceComparisonPackages(string pzn, int? iknr)
        {
            return Get<GalsavanProductPackageCollection>(_Pro, "packages/price-comparison" + Query(("pzn", pzn), ("iknr", Iknr(iknr))));
        }

        public string[] GetProductSearchAutoComplete()
        {
            return Get<string[]>(_Pro, "autocomplete/products");
        }

        public GalsavanMoleculeCollection GetMolecules(string searchText)
        {
            return Get<GalsavanMoleculeCollection>(_Pro, "molecules" + Query(("text", searchText)));
        }

        public GalsavanProductSubGroupCollection GetProductSubGroups()
        {
            return Cached("product-subgroups", () => Get<GalsavanProductSubGroupCollection>(_Pro, "product-subgroups"));
        }

        public GalsavanInsuranceCompanyGroupCollection GetInsuranceCompanyGroups()
        {
            return Cached("insurance-groups", () => Get<GalsavanInsuranceCompanyGroupCollection>(_Pro, "insurance-groups"));
        }

        /// <summary>
        /// The patient of the bundle as the data service reads it (see GalsavanDataPatient).
        /// </summary>
        public GalsavanDataPatient GetPatient(R4.GalsavanBundlePvsGalsavan bundle) => GetPatient(bundle?.Iknr);

        public GalsavanDataPatient GetPatient(Stu3.GalsavanBundlePvsGalsavan bundle) => GetPatient(bundle?.GalsavanCoverage?.PayorIdentifierValue);

        private GalsavanDataPatient GetPatient(string iknr)
        {
            return Get<GalsavanDataPatient>(_Pro, "patient" + Query(("iknr", iknr)));
        }

        /// <summary>
        /// Registers the user's LANRs for billing under the BSNR (the practice site that a bundle
        /// named and no user had); the service answers the billing method it keeps for that BSNR.
        /// </summary>
        public string PopulateBillingMethod(GalsavanUser user, string bsnr)
        {
            return Post<JToken>(_Pro, "billing-methods", new { Bsnr = bsnr ?? user.Bsnr, user.UserName, user.Lanrs })?.Value<string>("BillingMethod");
        }

        #endregion

        #region Catalogues

        public GalsavanCatalogEntryCollection GetAtcCatalog()
        {
            return Cached("catalog/atc", () => Get<GalsavanCatalogEntryCollection>(_Pro, "catalogs/atc"));
        }

        public GalsavanCatalogEntryCollection GetIcdCatalog()
        {
            return Cached("catalog/icd", () => Get<GalsavanCatalogEntryCollection>(_Pro, "catalogs/icd"));
        }

        public string[] GetAtcSearchAutoComplete()
        {
            return Get<string[]>(_Pro, "autocomplete/atc");
        }

        public string[] GetIcdSearchAutoComplete()
        {
            return Get<string[]>(_Pro, "autocomplete/icd");
        }

        public GalsavanDigaCollection GetAllDigas()
        {
            return Get<GalsavanDigaCollection>(_Pro, "digas");
        }

        public GalsavanHaevgAuxiliaryGroupCollection GetHaevgAuxiliaryTree(int startIndex, int maxIndex, bool onlyCount)
        {
            return Get<GalsavanHaevgAuxiliaryGroupCollection>(_Pro, "hmv/tree" + Query(("start", startIndex.ToString()), ("max", maxIndex.ToString()), ("onlyCount", onlyCount.ToString())));
        }

        /// <summary>
        /// The IWW tree (indication, sub-indication, molecules) of the BSNR's KV region; error code 8
        /// when there is none.
        /// </summary>
        public GalsavanIwwIndicationCollection GetIwwTree(string bsnr)
        {
            return Get<GalsavanIwwIndicationCollection>(_Pro, "iww/" + Uri.EscapeDataString(bsnr ?? ""));
        }

        #endregion

        #region Documents

        public GalsavanDocumentCollection GetDocuments(int documentId, string pzn, GalsavanDocumentType type, string medicSessionId)
        {
            return Get<GalsavanDocumentCollection>(_Pro, "documents/" + documentId + Query(("pzn", pzn), ("type", type.ToString()), ("session", medicSessionId)));
        }

        /// <summary>
        /// A file of the given category (TH, REG7, REG12, REG101), e.g. an AMR attachment.
        /// </summary>
        public byte[] GetBinary(string binaryTypeCode, string fileName)
        {
            string path = "binaries/" + Uri.EscapeDataString(binaryTypeCode) + "/" + Uri.EscapeDataString(fileName ?? "");
            return Send(_Pro, HttpMethod.Get, path, () => _Pro.GetBytes(path));
        }

        #endregion

        #region House list

        public GalsavanProductPackageCollection GetPackagesHouseList(int businessUnitId, string bsnr, string lanr, bool showSamplePackages)
        {
            return Get<GalsavanProductPackageCollection>(_Pro, $"houselist/{businessUnitId}/packages" + Query(("bsnr", bsnr), ("lanr", lanr), ("samples", showSamplePackages.ToString())));
        }

        public GalsavanHouseList GetHouseListEntries(int businessUnitId)
        {
            return Get<GalsavanHouseList>(_Pro, $"houselist/{businessUnitId}");
        }

        public GalsavanHouseListChangeLogCollection GetHouselistChangeLog(int businessUnitId)
        {
            return Get<GalsavanHouseListChangeLogCollection>(_Pro, $"houselist/{businessUnitId}/changelog");
        }

        public void AddHouseListPackages(int businessUnitId, int[] packageIds)
        {
            Post<JToken>(_Pro, $"houselist/{businessUnitId}/packages", new { PackageIds = packageIds });
        }

        public void AddHouseListPzns(int businessUnitId, string[] pzns)
        {
            Post<JToken>(_Pro, $"houselist/{businessUnitId}/pzns", new { Pzns = pzns });
        }

        public void DeleteHouseListPackages(int businessUnitId, int[] packageIds)
        {
            Post<JToken>(_Pro, $"houselist/{businessUnitId}/packages/delete", new { PackageIds = packageIds });
        }

        public void DeleteHouseList(int businessUnitId)
        {
            string path = $"houselist/{businessUnitId}";
            Send(_Pro, HttpMethod.Delete, path, () => _Pro.Send(HttpMethod.Delete, path));
        }

        #endregion

        #region Alternatives

        public GalsavanArvCollection GetArv(int productId, string bsnr, string lanr)
        {
            return Get<GalsavanArvCollection>(_Pro, $"products/{productId}/arv" + Query(("bsnr", bsnr), ("lanr", lanr)));
        }

        /// <summary>
        /// Release management: the cheaper package the service proposes instead of the given one.
        /// An unreachable service gives the status ServiceOffline instead of an error.
        /// </summary>
        public RmAlternativePackagesResult GetRmAlternativePackages(int packageId, int? iknr)
        {
            try
            {
                return Get<RmAlternativePackagesResult>(_Pro, $"packages/{packageId}/rm-alternatives" + Query(("iknr", Iknr(iknr))));
            }
            catch (RestException)
            {
                return new RmAlternativePackagesResult { Status = GalsavanRmStatusCode.ServiceOffline, Packages = new GalsavanProductPackageCollection() };
            }
        }

        public GalsavanHaevgSubstitutionPackageCollection GetHaevgSubstitutionPackages(string pzn, string contractId, int? iknr)
        {
            return Get<GalsavanHaevgSubstitutionPackageCollection>(_Pro, "haevg/substitutions" + Query(("pzn", pzn), ("contract", contractId), ("iknr", Iknr(iknr))));
        }

        public GalsavanHaevgPackageDataResult GetHaevgPackageData(int packageId, string contractId, int? iknr)
        {
            return Get<GalsavanHaevgPackageDataResult>(_Pro, $"haevg/packages/{packageId}" + Query(("contract", contractId), ("iknr", Iknr(iknr))));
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
            return Post<GalsavanMedPlanDocument>(_Pro, "medplan/encode", medPlan ?? throw new ArgumentNullException(nameof(medPlan)));
        }

        private GalsavanMedPlan Decode(string[] codes, bool electronic, out string[] unknownPzns)
        {
            var result = Post<JObject>(_Pro, "medplan/decode", new { Codes = codes, Electronic = electronic });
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
            var result = Post<JObject>(_Medic, "sessions", new { UserName = userName, Password = password, PartnerId = MedicPartnerId });
            return result.Value<string>("SessionId");
        }

        /// <summary>
        /// Interactions between the products, at least as severe as minimumSeverity.
        /// </summary>
        public GalsavanInteraction[] GetInteractions(string medicSessionId, int[] productIds, GalsavanInteractionSeverity minimumSeverity)
        {
            return Post<GalsavanInteraction[]>(_Medic, "interactions", new { SessionId = medicSessionId, PartnerId = MedicPartnerId, ProductIds = productIds, MinimumSeverity = minimumSeverity });
        }

        /// <summary>
        /// The AMTS service's medical-device declaration; false when it cannot be read.
        /// </summary>
        public bool GetAmtsMetadata(string medicSessionId, out GalsavanAmtsMetadataEntry name, out GalsavanAmtsMetadataEntry value, out GalsavanAmtsMetadataEntry medProductCategoryInfo, out GalsavanAmtsMetadataEntry referenceLibraryInfo, out GalsavanAmtsMetadataEntry classification, out GalsavanAmtsMetadataEntry classificationRule, out GalsavanAmtsMetadataEntry classificationScope)
        {
            name = value = medProductCategoryInfo = referenceLibraryInfo = classification = classificationRule = classificationScope = null;
            try
            {
                var entries = Get<Dictionary<string, GalsavanAmtsMetadataEntry>>(_Medic, "amts/metadata" + Query(("session", medicSessionId), ("partner", MedicPartnerId)));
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
            return Get<VigieA>(_Medic, "vigiea" + Query(("session", medicSessionId), ("partner", MedicPartnerId), ("gtin", gtin)));
        }

        public GalsavanRedHandLetterCollection GetRedHandLetters(string medicSessionId)
        {
            return Get<GalsavanRedHandLetterCollection>(_Medic, "redhandletters" + Query(("session", medicSessionId), ("partner", MedicPartnerId)));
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

        private static T Get<T>(JsonHttp http, string path, TimeSpan? timeout = null)
        {
            return Send(http, HttpMethod.Get, path, () => http.Send<T>(HttpMethod.Get, path, null, timeout));
        }

        private static T Post<T>(JsonHttp http, string path, object body)
        {
            return Send(http, HttpMethod.Post, path, () => http.Send<T>(HttpMethod.Post, path, body));
        }

        /// <summary>
        /// Checks the address, then sends; an error answer naming a service error code becomes a
        /// DataServiceException. No connection gives a RestException with status 0.
        /// </summary>
        private static T Send<T>(JsonHttp http, HttpMethod method, string path, Func<T> send)
        {
            if (!Uri.TryCreate(http.BaseUrl + path, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                throw new RestException(method.Method, null, 0, null, new UriFormatException($"Die Adresse '{http.BaseUrl}' des Datendienstes ist ungültig."));
            }
            try
            {
                return send();
            }
            catch (RestException exception) when (exception.ResponseStatusCode != 0)
            {
                var errorCode = TryReadErrorCode(exception.ResponseContent, out var message);
                if (errorCode != null)
                {
                    throw new DataServiceException(errorCode.Value, message ?? $"Der Datendienst meldet den Fehler {errorCode}.");
                }
                throw;
            }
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
