/*
 * Supplies process-wide lookup data: fixed contract ID lists, salutations and titles, professions,
 * country codes, catalogs, search autocomplete word lists and medication plan lookup values.
 * Nearly every collection sits in a private static field that its getter fills on first access and
 * returns unchanged afterwards; the embedded-text lists are re-read on each access. Salutations
 * and titles come from a JSON file in the app data directory when one exists, otherwise from the
 * session client, which then writes that file. The pro caches are stamped with
 * ProMetaData.DatabaseDrugDate as their file time, so a mismatch between the two triggers a
 * rewrite. The DiGA cache pulls in the flat ICD catalog, and the DiGA autocomplete list pulls in
 * the DiGA cache, so loading one can load the others first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using ObnoNix;
using GalsavanData;
using GalsavanData.DataService.Entities;
using GalsavanData.Vidal.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.IO.Csv;
using ZalvoVel.Threading;
using ValbeRia.Json;
using ValbeRia.Logging;

namespace Galsavan
{
    public static class DataLookup
    {
        #region Cache files

        /// <summary>
        /// Each path getter calls Storage.AppDataDirectory on every access with a cache subfolder
        /// and a file name. Salutations and titles go under the vidal subfolder; catalogs and
        /// autocomplete lists go under the pro subfolder.
        /// </summary>
        public static string SalutationCachePath
        {
            get { return Storage.AppDataDirectory("cache\\vidal", "Salutations.json"); }
        }

        public static string TitleCachePath
        {
            get { return Storage.AppDataDirectory("cache\\vidal", "Titles.json"); }
        }

        public static string AtcCatalogCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "AtcCatalog.json"); }
        }

        public static string IcdCatalogCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "IcdCatalog.json"); }
        }

        public static string DigaCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "DigaCache.json"); }
        }

        public static string ProductSearchAutoCompleteCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "ProductSearchAutoComplete.txt"); }
        }

        public static string DigaSearchAutoCompleteCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "DigaSearchAutoComplete.txt"); }
        }

        public static string HmvSearchAutoCompleteCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "ProductSearchAutoComplete.txt"); }
        }

        public static string AtcSearchAutoCompleteCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "AtcSearchAutoComplete.txt"); }
        }

        public static string IcdSearchAutoCompleteCachePath
        {
            get { return Storage.AppDataDirectory("cache\\pro", "IcdSearchAutoComplete.txt"); }
        }
        #endregion

        #region Hard-coded ContractIDs

        /// <summary>
        /// Each contract ID getter builds a new list on every access, so a caller may change the
        /// returned list without affecting later callers.
        /// </summary>
        public static List<string> HaevgContractIdsShowDiscountedInsteadPriceIfHaevgCategoryGreen
        {
            get
            {
                return new List<string>()
                    {
                        "AOK_FA_GASTRO_BW",
                        "AOK_FA_KARDIO_BW",
                        "AOK_FA_NEPHRO_BW",
                        "AOK_FA_NPPP_BW",
                        "AOK_FA_OC_BW",
                        "AOK_FA_PNEUMO_BW",
                        "AOK_FA_URO_BW",
                        "AWH_01",
                        "BKK_BY_HZV"
                    };
            }
        }

        /// <summary>
        /// Shares no entry with HaevgContractIdsShowDiscountedInsteadPriceIfHaevgCategoryGreen, so
        /// a contract ID is in at most one of the two discounted-price lists.
        /// </summary>
        public static List<string> HaevgContractIdsShowDiscountedInsteadPriceIfHaevgCategoryGreenOrBlue
        {
            get
            {
                return new List<string>()
                    {
                        "AOK_HE_HZV",
                        "AOK_NO_HZV",
                        "AOK_PLUS_HZV",
                        "AOK_SH_HZV",
                        "AOK_WL_HZV",
                        "BKK_BOSCH_BW",
                        "BKK_BOSCH_FA_BW",
                        "BKK_FA_GASTRO_BW",
                        "BKK_FA_KARDIO_BW",
                        "BKK_FA_OC_BW",
                        "BKK_FA_PNEUMO_BW",
                        "BKK_FA_URO_BW",
                        "BKK_GWQ_HZV",
                        "BKK_NO_HZV",
                        "BKK_SPECTRUM_HZV",
                        "BKK_VAG_BW",
                        "BKK_VAG_HE",
                        "BKK_WL_HZV",
                        "EK_BW_HZV",
                        "EK_NO_HZV",
                        "EK_WL_HZV",
                        "IKK_CL_BW_HZV",
                        "LKK_BW_HZV",
                        "LKK_HZV",
                        "LKK_NO_HZV",
                        "LKK_WL_HZV",
                        "RV_KBS_NO_HZV",
                        "RV_KBS_SN_HZV",
                        "RV_KBS_WL_HZV"
                    };
            }
        }

        /// <summary>
        /// Overlaps with both discounted-price lists. For example, AOK_FA_GASTRO_BW is also in the
        /// green list and BKK_VAG_HE is also in the green-or-blue list, so a contract can meet more
        /// than one of these rules at once.
        /// </summary>
        public static List<string> HaevgContractIdsShouldShowPriscusInfo
        {
            get
            {
                return new List<string>()
                    {
                        "AOK_FA_GASTRO_BW",
                        "AOK_FA_KARDIO_BW",
                        "AOK_FA_NEPHRO_BW",
                        "AOK_FA_NPPP_BW",
                        "AOK_FA_OC_BW",
                        "AOK_FA_PNEUMO_BW",
                        "AOK_FA_URO_BW",
                        "AOK_HE_HZV",
                        "AWH_01",
                        "BKK_BOSCH_BW",
                        "BKK_BOSCH_FA_BW",
                        "BKK_BY_HZV",
                        "BKK_FA_GASTRO_BW",
                        "BKK_FA_KARDIO_BW",
                        "BKK_FA_OC_BW",
                        "BKK_FA_PNEUMO_BW",
                        "BKK_FA_URO_BW",
                        "BKK_GWQ_HZV",
                        "BKK_SPECTRUM_HZV",
                        "BKK_VAG_BW",
                        "BKK_VAG_HE",
                        "LKK_BW_HZV"
                    };
            }
        }

        public static List<string> HaevgContractIdsShouldShowReimbursementInfo
        {
            // Only three contract IDs, given inline; like the other lists it is rebuilt on every
            // access.
            get { return new List<string>() { "BKK_SPECTRUM_HZV", "IKK_CL_BW_HZV", "SI_IKK_HZV" }; }
        }

        public static List<string> HaevgContractIdsShouldShowCopaymentInfo
        {
            get
            {
                return new List<string>()
                {
                    "AOK_IKK_BLN_HZV",
                    "AOK_MV_KV",
                    "BKK_BOSCH_BW",
                    "BKK_BOSCH_FA_BW",
                    "BKK_FA_GASTRO_BW",
                    "BKK_FA_KARDIO_BW",
                    "BKK_FA_OC_BW",
                    "BKK_FA_PNEUMO_BW",
                    "BKK_FA_URO_BW",
                    "BKK_VAG_BW",
                    "BKK_VAG_HE",
                    "EK_BW_HZV"
                };
            }
        }
        #endregion

        #region Vidal
        /// <summary>
        /// Null means not yet loaded. Once set, it keeps the values loaded at first access for the
        /// rest of the process, even after the cache file is rewritten.
        /// </summary>
        private static VidalTitle[] _Salutations;

        public static VidalTitle[] Salutations
        {
            get
            {
                // Loads on first access only, either from the cache file or from the client, and
                // then reuses the same array for every later call.
                if (_Salutations == null)
                {
                    if (File.Exists(SalutationCachePath))
                    {
                        _Salutations = JSerialize.Deserialize<VidalTitle[]>(File.ReadAllText(SalutationCachePath));
                        // The background refresh writes only the file, not _Salutations. Its empty
                        // exception handler costs nothing, because UpdateSalutationCache already
                        // catches and logs its own errors.
                        ThreadFactory.StartThread(UpdateSalutationCache, exception => { }, ThreadPriority.Lowest); // Update cache at these application start, already present elements will be updated after next application start
                    }
                    else
                    {
                        // Without a cache file the client is called synchronously. If
                        // GetSalutations throws, the field stays null and the next access tries
                        // again. If only the file write throws, the field is already set and the
                        // exception still reaches the caller.
                        _Salutations = Singletons.Session.VidalClient.GetSalutations();
                        File.WriteAllText(SalutationCachePath, JSerialize.Serialize(_Salutations, true));
                    }

                }

                return _Salutations;
            }
        }

        /// <summary>
        /// Keeps the order of the cached array, unlike TitleNames, which sorts.
        /// </summary>
        public static string[] SalutationNames => Salutations.Select(salutation => salutation.Name).ToArray();

        /// <summary>
        /// Puts an empty string in front of the names: for salutation names X and Y the result is
        /// "", X, Y. It is rebuilt on each access.
        /// </summary>
        public static string[] SalutationNamesWithEmpty => new string[] { "" }.Concat(SalutationNames).ToArray();

        /// <summary>
        /// Null until first access; loaded and refreshed the same way as _Salutations, but from the
        /// title cache file and GetTitles.
        /// </summary>
        private static VidalTitle[] _Titles;

        public static VidalTitle[] Titles
        {
            get
            {
                if (_Titles == null)
                {
                    if (File.Exists(TitleCachePath))
                    {
                        _Titles = JSerialize.Deserialize<VidalTitle[]>(File.ReadAllText(TitleCachePath));
                        ThreadFactory.StartThread(UpdateTitleCache, exception => { }, ThreadPriority.Lowest); // Update cache at these application start, already present elements will be updated after next application start
                    }
                    else
                    {
                        _Titles = Singletons.Session.VidalClient.GetTitles();
                        File.WriteAllText(TitleCachePath, JSerialize.Serialize(_Titles, true));
                    }
                }

                return _Titles;
            }
        }

        public static VidalTitle GetSalutation(string name)
        {
            // Compares names with ordinal, case-sensitive string equality. It returns the first
            // match, so a duplicate name resolves to the earlier entry, and it returns null when
            // nothing matches.
            return Salutations.FirstOrDefault(salutation => salutation.Name == name);
        }

        public static VidalTitle GetTitle(string name)
        {
            // Same lookup as GetSalutation, but over Titles: first exact name match, or null if
            // none.
            return Titles.FirstOrDefault(title => title.Name == name);
        }

        /// <summary>
        /// Sorts the title names with the default string comparer, so the order can differ from the
        /// order in the cache file.
        /// </summary>
        public static string[] TitleNames => Titles.OrderBy(title => title.Name).Select(title => title.Name)
            .ToArray();

        public static string[] TitleNamesWithEmpty => new string[] { "" }.Concat(TitleNames).ToArray();

        /// <summary>
        /// Re-reads the embedded resource text and splits it into lines on every access; nothing is
        /// cached in a field.
        /// </summary>
        public static string[] PatientPrefixWords
            => Properties.TextResources.PatientPrefixWords.SplitToLines()
                .ToArray();

        /// <summary>
        /// Rebuilt on every access: an empty string followed by the prefix words in resource order.
        /// </summary>
        public static string[] PatientPrefixWordsWithEmpty => new string[] { "" }.Concat(PatientPrefixWords).ToArray();

        /// <summary>
        /// Same as PatientPrefixWords: the resource text is split again on every access.
        /// </summary>
        public static string[] PatientNameSuffixes
            => Properties.TextResources.PatientNameSuffixes.SplitToLines()
                .ToArray();

        public static string[] PatientNameSuffixesWithEmpty => new string[] { "" }.Concat(PatientNameSuffixes).ToArray();

        private static VidalProfession[] _Professions;

        /// <summary>
        /// Comes only from the embedded JSON resource, with no cache file and no client call, so it
        /// changes only when the resource does.
        /// </summary>
        public static VidalProfession[] Professions
        {
            get
            {
                if (_Professions == null)
                    _Professions = JSerialize.Deserialize<VidalProfession[]>(Properties.TextResources.Professions);

                return _Professions;
            }
        }

        public static VidalProfession GetProfession(int? id)
        {
            // Returns the first profession whose Id equals the argument, or null when none does.
            return Professions.FirstOrDefault(profession => profession.Id == id);
        }

        public static VidalDiscipline GetDiscipline(int? id)
        {
            // Searches the disciplines of all professions as one sequence, so a discipline can be
            // found by ID alone. If two professions hold the same discipline ID, the one listed
            // first wins.
            return Professions.SelectMany(profession => profession.Disciplines)
                .FirstOrDefault(discipline => discipline.Id == id);
        }

        /// <summary>
        /// Replaces the salutation cache file with fresh client data but leaves _Salutations as it
        /// is, so new values are used only once the file is read again. Errors are logged and not
        /// rethrown, which lets it run on the background thread started by Salutations.
        /// </summary>
        public static void UpdateSalutationCache()
        {
            try
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory, message: "Updating cache: vidal\\Salutations.json");
                File.WriteAllText(SalutationCachePath,
                    JSerialize.Serialize(Singletons.Session.VidalClient.GetSalutations(), true));
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory, message: "Cache updated: vidal\\Salutations.json");
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: vidal\\Salutations.json");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        /// <summary>
        /// Same as UpdateSalutationCache, but for titles: it rewrites the title file only, and logs
        /// any failure without rethrowing it.
        /// </summary>
        public static void UpdateTitleCache()
        {
            try
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory, message: "Updating cache: vidal\\Titles.json");
                File.WriteAllText(TitleCachePath, JSerialize.Serialize(Singletons.Session.VidalClient.GetTitles(), true));
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory, message: "Cache updated: vidal\\Titles.json");
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: vidal\\Titles.json");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }
        #endregion

        #region Countrycodes

        /// <summary>
        /// Built once from the embedded CSV resource on first access.
        /// </summary>
        private static Dictionary<string, string> _CountryCodes;

        public static Dictionary<string, string> CountryCodes
        {
            get
            {
                if (_CountryCodes == null)
                {
                    // Column 0 of each row becomes the key and column 1 the value. Any further
                    // columns are ignored.
                    _CountryCodes = CsvFile.FromBinary(Properties.TextResources.CountryCodes.ToUTF8Bytes())
                        .Rows.Select(row => Tuple.Create(row[0].Value, row[1].Value)).ToDictionary();
                }

                return _CountryCodes;
            }
        }

        #endregion

        #region Pro

        /// <summary>
        /// Null until first access. After that, the metadata is kept for the whole process and is
        /// not fetched again.
        /// </summary>
        private static GalsavanProMetaData _ProMetaData;

        public static GalsavanProMetaData ProMetaData
        {
            get
            {
                // A failure here propagates to the caller. Inside the Update* methods it is caught
                // and logged as a failed cache update.
                if (_ProMetaData == null) _ProMetaData = Singletons.Session.DataServiceClient.GetMetaData();

                return _ProMetaData;
            }
        }

        private static GalsavanCatalogEntryCollection _AtcCatalog;

        public static GalsavanCatalogEntryCollection AtcCatalog
        {
            get
            {
                // The refresh runs first so the file is current for the read that follows. If the
                // refresh failed and no file exists, File.ReadAllText throws, the field stays
                // null, and the next access repeats the attempt.
                if (_AtcCatalog == null)
                {
                    UpdateAtcCatalogCache();
                    _AtcCatalog = JSerialize.Deserialize<GalsavanCatalogEntryCollection>(
                        File.ReadAllText(AtcCatalogCachePath));
                }

                return _AtcCatalog;
            }
        }

        private static GalsavanCatalogEntryCollection _AtcCatalogFlat;

        public static GalsavanCatalogEntryCollection AtcCatalogFlat
        {
            get
            {
                // Flattened once from the tree. Any first access here also triggers the AtcCatalog
                // load and its cache check.
                if (_AtcCatalogFlat == null) _AtcCatalogFlat = AtcCatalog.FlattenHierarchy();

                return _AtcCatalogFlat;
            }
        }

        private static GalsavanCatalogEntryCollection _IcdCatalog;

        public static GalsavanCatalogEntryCollection IcdCatalog
        {
            get
            {
                // Same refresh-then-read sequence as AtcCatalog, using the ICD cache file and
                // GetIcdCatalog.
                if (_IcdCatalog == null)
                {
                    UpdateIcdCatalogCache();
                    _IcdCatalog = JSerialize.Deserialize<GalsavanCatalogEntryCollection>(
                        File.ReadAllText(IcdCatalogCachePath));
                }

                return _IcdCatalog;
            }
        }

        private static GalsavanCatalogEntryCollection _IcdCatalogFlat;

        public static GalsavanCatalogEntryCollection IcdCatalogFlat
        {
            get
            {
                // UpdateDigaCache searches this flat list, so building the DiGA cache also loads
                // the ICD catalog.
                if (_IcdCatalogFlat == null) _IcdCatalogFlat = IcdCatalog.FlattenHierarchy();

                return _IcdCatalogFlat;
            }
        }

        private static string[] _ProductSearchAutoComplete;

        public static string[] ProductSearchAutoComplete
        {
            get
            {
                // Does not refresh anything. UpdateProductSearchAutoCompleteCache must already
                // have written the file, otherwise this returns null and checks the file again on
                // the next access.
                if (_ProductSearchAutoComplete == null && File.Exists(ProductSearchAutoCompleteCachePath))
                    _ProductSearchAutoComplete = File.ReadAllLines(ProductSearchAutoCompleteCachePath);

                return _ProductSearchAutoComplete;
            }
        }

        private static GalsavanDigaCollection _DigaCache;

        public static GalsavanDigaCollection DigaCache
        {
            get
            {
                // First access refreshes the file if its date differs from DatabaseDrugDate, reads
                // it, and then rebuilds in-memory links that are not set straight from the file.
                if (_DigaCache == null)
                {
                    UpdateDigaCache();
                    _DigaCache = JSerialize.Deserialize<GalsavanDigaCollection>(File.ReadAllText(DigaCachePath));
                    // Collects every gender group that appears in any module of any DiGA. Grouping
                    // by the value and keeping the keys yields each group once, in order of first
                    // appearance.
                    string[] digaGenderGroups = _DigaCache.SelectMany(diga => diga.Modules)
                        .SelectMany(module => module.GenderGroups)
                        .GroupBy(gendergroup => gendergroup, gendergroup => gendergroup).Select(group => group.Key)
                        .ToArray();
                    _DigaCache.ForEach(diga =>
                        diga.Modules.ForEach(module => module.Diga = diga)); // Abfrage unlogisch, da zugeordnet SOLLTE sein. Aber sonst manchmal nicht.
                    // For each prescription unit, the inappropriate groups are all known groups
                    // except those of its module. With groups a, b and c across the cache and a
                    // module holding only a, its units get b and c. The Where is lazy and is
                    // evaluated each time the result is enumerated.
                    _DigaCache.ForEach(diga =>
                        diga.Modules.ForEach(module => module.PrescriptionUnits.ForEach(prescriptionUnit =>
                            prescriptionUnit.InappropriateGenderGroups = digaGenderGroups.Where(gendergroup =>
                                module.GenderGroups.Contains(gendergroup) == false))));
                }

                return _DigaCache;
            }
        }

        private static string[] _DigaSearchAutoComplete;

        public static string[] DigaSearchAutoComplete
        {
            get
            {
                // Only reads the file, like ProductSearchAutoComplete. It stays null until
                // UpdateDigaSearchAutoCompleteCache has written the file.
                if (_DigaSearchAutoComplete == null && File.Exists(DigaSearchAutoCompleteCachePath))
                    _DigaSearchAutoComplete = File.ReadAllLines(DigaSearchAutoCompleteCachePath);

                return _DigaSearchAutoComplete;
            }
        }

        public static string[] HmvSearchAutoComplete
        {
            // Returns the same array instance as ProductSearchAutoComplete, with the same null
            // result when that file is absent.
            get { return ProductSearchAutoComplete; }
        }

        private static string[] _AtcSearchAutoComplete;

        public static string[] AtcSearchAutoComplete
        {
            get
            {
                // Reads the ATC autocomplete file once it exists; returns null until
                // UpdateAtcSearchAutoCompleteCache has written it.
                if (_AtcSearchAutoComplete == null && File.Exists(AtcSearchAutoCompleteCachePath))
                    _AtcSearchAutoComplete = File.ReadAllLines(AtcSearchAutoCompleteCachePath);

                return _AtcSearchAutoComplete;
            }
        }

        private static string[] _IcdSearchAutoComplete;

        public static string[] IcdSearchAutoComplete
        {
            get
            {
                // Reads the ICD autocomplete file once it exists; returns null until
                // UpdateIcdSearchAutoCompleteCache has written it.
                if (_IcdSearchAutoComplete == null && File.Exists(IcdSearchAutoCompleteCachePath))
                    _IcdSearchAutoComplete = File.ReadAllLines(IcdSearchAutoCompleteCachePath);

                return _IcdSearchAutoComplete;
            }
        }

        public static void UpdateAtcCatalogCache()
        {
            try
            {
                // The file time acts as a version stamp. Any difference from DatabaseDrugDate,
                // older or newer, triggers a rewrite. When the file is missing, the short-circuit
                // skips reading ProMetaData in the condition.
                if (File.Exists(AtcCatalogCachePath) == false ||
                    new FileInfo(AtcCatalogCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\AtcCatalog.json");
                    File.WriteAllText(AtcCatalogCachePath, JSerialize.Serialize(Singletons.Session.DataServiceClient
                        .GetAtcCatalog(), true));
                    // Stamping the file with the database date makes the next check find them
                    // equal and skip the download. Without this line the file would be rewritten
                    // on every call.
                    new FileInfo(AtcCatalogCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\AtcCatalog.json");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\AtcCatalog.json");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        public static void UpdateIcdCatalogCache()
        {
            try
            {
                // Compares with the same DatabaseDrugDate as the ATC check, so both catalogs are
                // stamped with one shared date.
                if (File.Exists(IcdCatalogCachePath) == false ||
                    new FileInfo(IcdCatalogCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\IcdCatalog.json");
                    File.WriteAllText(IcdCatalogCachePath, JSerialize.Serialize(Singletons.Session.DataServiceClient
                        .GetIcdCatalog(), true));
                    // Same stamping as for the ATC file: afterwards the file time equals
                    // DatabaseDrugDate.
                    new FileInfo(IcdCatalogCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\IcdCatalog.json");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\IcdCatalog.json");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        /// <summary>
        /// Downloads all DiGAs and adds ICD catalog entries to each prescription unit before
        /// saving, so the cached file already holds the resolved entries. This reads
        /// IcdCatalogFlat, which loads the ICD catalog first.
        /// </summary>
        public static void UpdateDigaCache()
        {
            try
            {
                if (File.Exists(DigaCachePath) == false ||
                    new FileInfo(DigaCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\DigaCache.json");

                    GalsavanDigaCollection dataServiceDigaCollection = Singletons.Session.DataServiceClient.GetAllDigas();
                    dataServiceDigaCollection.SelectMany(dig => dig.Modules)
                        .SelectMany(mod => mod.PrescriptionUnits).ForEach(unit =>
                        {
                            // Every unit gets a new collection, so it is empty rather than null
                            // when Indications is null.
                            unit.IndicationsCatalog = new GalsavanCatalogEntryCollection();
                            if (unit.Indications != null)
                                foreach (GalsavanDigaIndication indication in unit.Indications)
                                    unit.IndicationsCatalog.Add(IcdCatalogFlat.FirstOrDefault(entry =>
                                        entry.Code == indication
                                            .Code)); // Caching shall not break if IcdCatalog got outdated
                            // Filled the same way as the indications: one entry per
                            // contraindication code, or null when the code is not in the flat ICD
                            // catalog.
                            unit.ContraindicationsCatalog = new GalsavanCatalogEntryCollection();
                            if (unit.Contraindications != null)
                                foreach (GalsavanDigaIndication contraIndication in unit.Contraindications)
                                    unit.ContraindicationsCatalog.Add(IcdCatalogFlat.FirstOrDefault(entry =>
                                        entry.Code == contraIndication.Code));
                        });

                    // Saves the enriched collection, including the resolved catalog entries, and
                    // then stamps the file with DatabaseDrugDate.
                    File.WriteAllText(DigaCachePath, JSerialize.Serialize(dataServiceDigaCollection, true));
                    new FileInfo(DigaCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\DigaCache.json");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\DigaCache.json");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        /// <summary>
        /// Same timestamp check as the catalogs. The lines from GetProductSearchAutoComplete are
        /// written one per line, and ProductSearchAutoComplete reads them back the same way.
        /// </summary>
        public static void UpdateProductSearchAutoCompleteCache()
        {
            try
            {
                if (File.Exists(ProductSearchAutoCompleteCachePath) == false ||
                    new FileInfo(ProductSearchAutoCompleteCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\ProductSearchAutoComplete.txt");
                    File.WriteAllLines(ProductSearchAutoCompleteCachePath,
                        Singletons.Session.DataServiceClient.GetProductSearchAutoComplete());
                    new FileInfo(ProductSearchAutoCompleteCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\ProductSearchAutoComplete.txt");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\ProductSearchAutoComplete.txt");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        /// <summary>
        /// Builds the entries locally from DigaCache instead of requesting them from the data
        /// service. Accessing DigaCache here can first refresh the DiGA cache and load the ICD
        /// catalog.
        /// </summary>
        public static void UpdateDigaSearchAutoCompleteCache()
        {
            try
            {
                if (File.Exists(DigaSearchAutoCompleteCachePath) == false ||
                    new FileInfo(DigaSearchAutoCompleteCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\DigaSearchAutoComplete.txt");
                    // Grouping by the entry and keeping the keys removes duplicates: the entries
                    // x, y, x are written as x, y.
                    File.WriteAllLines(DigaSearchAutoCompleteCachePath,
                        DigaCache.SelectMany(diga => diga.GetAutoCompleteEntries()).GroupBy(entry => entry,
                                entry => entry)
                            .Select(group => group.Key));
                    new FileInfo(DigaSearchAutoCompleteCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\DigaSearchAutoComplete.txt");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\DigaSearchAutoComplete.txt");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        /// <summary>
        /// Same timestamp-and-rewrite sequence as the other pro caches, with the lines from
        /// GetAtcSearchAutoComplete.
        /// </summary>
        public static void UpdateAtcSearchAutoCompleteCache()
        {
            try
            {
                if (File.Exists(AtcSearchAutoCompleteCachePath) == false ||
                    new FileInfo(AtcSearchAutoCompleteCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\AtcSearchAutoComplete.txt");
                    File.WriteAllLines(AtcSearchAutoCompleteCachePath,
                        Singletons.Session.DataServiceClient.GetAtcSearchAutoComplete());
                    new FileInfo(AtcSearchAutoCompleteCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\AtcSearchAutoComplete.txt");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\AtcSearchAutoComplete.txt");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }

        /// <summary>
        /// Same timestamp-and-rewrite sequence as the other pro caches, with the lines from
        /// GetIcdSearchAutoComplete.
        /// </summary>
        public static void UpdateIcdSearchAutoCompleteCache()
        {
            try
            {
                if (File.Exists(IcdSearchAutoCompleteCachePath) == false ||
                    new FileInfo(IcdSearchAutoCompleteCachePath).LastWriteTime != ProMetaData.DatabaseDrugDate)
                {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Updating cache: pro\\IcdSearchAutoComplete.txt");
                    File.WriteAllLines(IcdSearchAutoCompleteCachePath,
                        Singletons.Session.DataServiceClient.GetIcdSearchAutoComplete());
                    new FileInfo(IcdSearchAutoCompleteCachePath).LastWriteTime = ProMetaData.DatabaseDrugDate;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.Memory,
                        message: "Cache updated: pro\\IcdSearchAutoComplete.txt");
                }
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Memory,
                    message: "Cache update failed: pro\\IcdSearchAutoComplete.txt");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Memory, exception);
            }
        }
        #endregion

        #region MedPlan
        private static MedPlanLookupValue[] _MedPlanPharmForms;

        public static MedPlanLookupValue[] MedPlanPharmForms
        {
            get
            {
                // Parsed once from the embedded CSV. A format error propagates and leaves the
                // field null, so the next access parses again.
                if (_MedPlanPharmForms == null)
                    _MedPlanPharmForms = GetMedPlanLookupValues(Properties.TextResources.MedPlanPharmForm);

                return _MedPlanPharmForms;
            }
        }

        private static MedPlanLookupValue[] _MedPlanDosageQuantities;

        public static MedPlanLookupValue[] MedPlanDosageQuantities
        {
            get
            {
                // Same three-column CSV parsing as MedPlanPharmForms, using the dosage quantities
                // resource.
                if (_MedPlanDosageQuantities == null)
                    _MedPlanDosageQuantities = GetMedPlanLookupValues(Properties.TextResources.MedPlanDosageQuantities);

                return _MedPlanDosageQuantities;
            }
        }

        private static string[] _MedPlanReferences;

        public static string[] MedPlanReferences
        {
            get
            {
                // Split once and kept. The argument passed to SplitToLines here is not passed for
                // the patient word lists.
                if (_MedPlanReferences == null)
                    _MedPlanReferences = Properties.TextResources.MedPlanReferences.SplitToLines(true);

                return _MedPlanReferences;
            }
        }

        private static MedPlanLookupValue[] _MedPlanHeaders;

        public static MedPlanLookupValue[] MedPlanHeaders
        {
            get
            {
                // Parsed once from the headers resource through GetMedPlanLookupValues.
                if (_MedPlanHeaders == null)
                    _MedPlanHeaders = GetMedPlanLookupValues(Properties.TextResources.MedPlanHeaders);

                return _MedPlanHeaders;
            }
        }

        private static string[] _PrimarySystemProducts;

        public static string[] PrimarySystemProducts
        {
            get
            {
                // Split once from the embedded resource with the same SplitToLines argument as
                // MedPlanReferences.
                if (_PrimarySystemProducts == null)
                    _PrimarySystemProducts = Properties.TextResources.PrimarySystemProducts.SplitToLines(true);

                return _PrimarySystemProducts;
            }
        }

        /// <summary>
        /// Converts the resource text to UTF-8 bytes, parses it as CSV, and builds one lookup value
        /// per row from columns 0, 1 and 2, in that order.
        /// </summary>
        private static MedPlanLookupValue[] GetMedPlanLookupValues(string csv)
        {
            CsvFile csvFile = CsvFile.FromBinary(csv.ToUTF8Bytes());

            // Rejects any table that CheckColumnCount does not accept for three columns, before
            // any row is read.
            if (csvFile.CheckColumnCount(3) == false)
                throw new FileFormatException("CSV lookup requires 3 columns.");

            return csvFile.Rows
                .Select(row => new MedPlanLookupValue(row[0].Value, row[1].Value, row[2].Value)).ToArray();
        }
        #endregion
    }
}
