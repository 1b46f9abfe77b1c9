/*
 * Gives static, typed access to application settings kept in four stores: config.ini and
 * userconfig.ini (read through ServerConfig and UserConfig), string values in the
 * Singletons.Session.UserManagementClient dictionary, and registry keys opened through
 * Storage.RegistryKey. Nested static classes group the settings by area. Most ini-backed accessors
 * read through the two CachedProperty fields. Their setters load the current config object, change
 * one property and assign the object back through the top-level setter, which saves the file and
 * invalidates the cache. Dictionary and registry properties hit their store on every access,
 * except Scanner and ViewState.MainWindow, which hold values in static fields loaded by their
 * static constructors.
 */
using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using GalsavanData;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.DataFlags;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Cryptography;
using ZalvoVel.Extensions;
using ZalvoVel.Threading;
using ValbeRia.Logging;
using ValbeRia.Printing;
using ValbeRia.Sql;

namespace Galsavan
{
    public static class Config
    {
        /// <summary>
        /// Set to true when constructing ServerConfig from config.ini throws; the ServerConfig
        /// getter is the only place that sets it, and nothing in this class sets it back to false,
        /// so after one failed load it stays true for the life of the process.
        /// </summary>
        public static bool IsServerConfigInvalid { get; private set; }

        /// <summary>
        /// Counterpart of IsServerConfigInvalid for userconfig.ini; only the UserConfig getter sets
        /// it, and only to true.
        /// </summary>
        public static bool IsUserConfigInvalid { get; private set; }

        /// <summary>
        /// Backs the ini-based accessors in the nested classes; its lambda calls the ServerConfig
        /// getter, which reads the file from disk, and the ServerConfig setter calls Invalidate on
        /// it after every save.
        /// </summary>
        private static readonly CachedProperty<ServerConfig> ServerConfigCache =
            new CachedProperty<ServerConfig>(() => ServerConfig, TimeSpan.FromSeconds(10));

        /// <summary>
        /// Same arrangement for userconfig.ini, invalidated by the UserConfig setter; FhirUserUrl,
        /// Logging.Verbose and the App skip flags read through it.
        /// </summary>
        private static readonly CachedProperty<UserConfig> UserConfigCache =
            new CachedProperty<UserConfig>(() => UserConfig, TimeSpan.FromSeconds(10));

        /// <summary>
        /// The getter bypasses ServerConfigCache and parses config.ini anew on every call; the
        /// nested accessors go through the cache instead, so reading one value repeatedly through
        /// them does not reread the file each time.
        /// </summary>
        public static ServerConfig ServerConfig
        {
            get
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.ObnoNix, default(LogEntryType), "Loading config.ini");

                // config.ini is resolved under Storage.ApplicationDirectory, whereas
                // userconfig.ini below is resolved under Storage.AppDataDirectory.
                var path = Storage.ApplicationDirectory("config", "config.ini");

                try
                {
                    return new ServerConfig(path);
                }

                catch (Exception ex)
                {
                    // A failed parse is recorded in IsServerConfigInvalid and logged twice, once
                    // as a plain warning and once with the exception, before the fallback object
                    // is built.
                    IsServerConfigInvalid = true;
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.ObnoNix, default(LogEntryType), "config.ini is invalid");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.ObnoNix, ex);

                    // The fallback constructor call sits outside the try block, so if it throws as
                    // well, that exception reaches the caller of the getter.
                    return new ServerConfig(path, false);
                }
            }

            // Any ServerConfig object can be assigned; it is saved through its own Save method,
            // and the setter does not check that it came from the config.ini path.
            set
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.ObnoNix, default(LogEntryType), "Writing config.ini");
                value.Save();
                // Invalidate runs only after Save returns, so if Save throws, the cache is not
                // invalidated and keeps serving the earlier values.
                ServerConfigCache.Invalidate();
            }
        }

        /// <summary>
        /// Same load, fallback and save sequence as ServerConfig, applied to the per-user file.
        /// </summary>
        public static UserConfig UserConfig
        {
            get
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.ObnoNix, default(LogEntryType), "Loading userconfig.ini");

                var path = Storage.AppDataDirectory("config", "userconfig.ini");

                try
                {
                    return new UserConfig(path);
                }

                catch (Exception ex)
                {
                    IsUserConfigInvalid = true;
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.ObnoNix, default(LogEntryType), "userconfig.ini is invalid");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.ObnoNix, ex);

                    // As with config.ini, this fallback is outside the try block, so an exception
                    // from it is not caught here.
                    return new UserConfig(path, false);
                }
            }

            set
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.ObnoNix, default(LogEntryType), "Writing userconfig.ini");
                value.Save();
                // Invalidation follows the save, in the same order and with the same effect on
                // failure as in the ServerConfig setter.
                UserConfigCache.Invalidate();
            }
        }

        public static class Update
        {
            /// <summary>
            /// Read-only here; changing the branch requires assigning a modified ServerConfig to
            /// Config.ServerConfig directly.
            /// </summary>
            public static UpdateBranch UpdateBranch => ServerConfigCache.Get().UpdateBranch;
        }

        /// <summary>
        /// Service endpoints and database settings. FhirUserUrl lives in userconfig.ini and
        /// FhirDeleteBundleIfEmpty in the session dictionary. Every other property here reads
        /// config.ini through ServerConfigCache and writes it through the ServerConfig setter.
        /// </summary>
        public static class Database
        {
            /// <summary>
            /// VidalUrl, VidalToken, MedicUrl and CareUrl have no setters in this class.
            /// </summary>
            public static string VidalUrl => ServerConfigCache.Get().VidalUrl;
            public static string VidalToken => ServerConfigCache.Get().VidalToken;

            public static string MedicUrl => ServerConfigCache.Get().MedicUrl;
            public static string CareUrl => ServerConfigCache.Get().CareUrl;
            
            /// <summary>
            /// Each setter in this class repeats one sequence: convert the cache to a ServerConfig,
            /// change a single property, then assign the object to Config.ServerConfig so that it
            /// is saved and the cache is invalidated.
            /// </summary>
            public static string MedicPartnerId
            {
                get => ServerConfigCache.Get().MedicPartnerId;

                set
                {
                    // The conversion from CachedProperty to ServerConfig is defined with
                    // CachedProperty. The assignment two lines down is the step that calls Save
                    // and Invalidate for this change.
                    var serverConfig = (ServerConfig) ServerConfigCache;
                    serverConfig.MedicPartnerId = value;
                    ServerConfig = serverConfig;
                }
            }

            /// <summary>
            /// Also read by IsProLocal below, which consults this getter several times per
            /// evaluation.
            /// </summary>
            public static string ProUrl
            {
                get => ServerConfigCache.Get().ProUrl;

                set
                {
                    var serverConfig = (ServerConfig) ServerConfigCache;
                    serverConfig.ProUrl = value;
                    ServerConfig = serverConfig;
                }
            }

            /// <summary>
            /// Integer timeout stored in config.ini alongside ProUrl and written with the same
            /// read-modify-write sequence.
            /// </summary>
            public static int ProTimeout
            {
                get => ServerConfigCache.Get().ProTimeout;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.ProTimeout = value;
                    ServerConfig = serverConfig;
                }
            }

            /// <summary>
            /// The value lives in userconfig.ini, so this setter goes through UserConfigCache and
            /// the UserConfig setter rather than the server file, even though the property sits
            /// among the config.ini settings.
            /// </summary>
            public static string FhirUserUrl
            {
                get => UserConfigCache.Get().FhirUrl;

                set
                {
                    var userConfig = (UserConfig)UserConfigCache;
                    userConfig.FhirUrl = value;
                    UserConfig = userConfig;
                }
            }

            /// <summary>
            /// Saved in config.ini, whereas FhirDeleteBundleIfEmpty below is held in the session
            /// dictionary, so the two FHIR bundle switches are stored in different places.
            /// </summary>
            public static bool FhirDoNotDeleteBundle
            {
                get => ServerConfigCache.Get().FhirDoNotDeleteBundle;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.FhirDoNotDeleteBundle = value;
                    ServerConfig = serverConfig;
                }
            }

            public static bool FhirDeleteBundleIfEmpty
            {
                // Stored as text under "Fhir.FhirDeleteBundleIfEmpty"; the setter writes
                // value.ToStringInvariant(), and the getter converts back with ToBooleanOrDefault.
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.FhirDeleteBundleIfEmpty").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.FhirDeleteBundleIfEmpty", value.ToStringInvariant());
            }

            /// <summary>
            /// Stored in config.ini, unlike the App flags about electronic prescriptions, which
            /// live in the session dictionary.
            /// </summary>
            public static bool ElectronicPrescriptionEnabled
            {
                get => ServerConfigCache.Get().ElectronicPrescriptionEnabled;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.ElectronicPrescriptionEnabled = value;
                    ServerConfig = serverConfig;
                }
            }

            public static string EasyTiUrl
            {
                get => ServerConfigCache.Get().EasyTiUrl;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.EasyTiUrl = value;
                    ServerConfig = serverConfig;
                }
            }

            /// <summary>
            /// Both connection strings are kept in config.ini as SqlConnectionString values and are
            /// written back through the same ServerConfig sequence.
            /// </summary>
            public static SqlConnectionString ConnectionString
            {
                get => ServerConfigCache.Get().ConnectionString;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.ConnectionString = value;
                    ServerConfig = serverConfig;
                }
            }

            public static SqlConnectionString ConnectionStringMsSql
            {
                get => ServerConfigCache.Get().ConnectionStringMsSql;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.ConnectionStringMsSql = value;
                    ServerConfig = serverConfig;
                }
            }

            /// <summary>
            /// This config.ini flag is separate from App.IsDigaMode, which reads the dictionary
            /// value under DigaKey.
            /// </summary>
            public static bool DigaModeEnabled
            {
                get => ServerConfigCache.Get().DigaModeEnabled;

                set
                {
                    var serverConfig = (ServerConfig)ServerConfigCache;
                    serverConfig.DigaModeEnabled = value;
                    ServerConfig = serverConfig;
                }
            }

            /// <summary>
            /// Tells whether ProUrl points at this machine, by host name or by one of its
            /// addresses. Each mention of ProUrl reads the value through the cache again.
            /// </summary>
            public static bool IsProLocal
            {
                get
                {
                    // An empty or missing URL returns false before any DNS call is made.
                    if (ProUrl.IsNullOrEmpty())
                        return false;

                    // The host name is used twice: in the name comparison and as the input to the
                    // address lookup below.
                    var hostName = Dns.GetHostName();

                    if (ProUrl.Contains("//localhost:", SpecialStringComparisons.OrdinalIgnoreCase) ||
                        ProUrl.Contains("//" + Environment.MachineName + ":", SpecialStringComparisons.OrdinalIgnoreCase) ||
                        ProUrl.Contains("//" + hostName + ":", SpecialStringComparisons.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // Finds the first run of four dot-separated groups of one to three digits
                    // anywhere in the URL. The pattern is not anchored to the host part and also
                    // accepts groups above 255.
                    var match = new Regex("([0-9]{1,3}\\.){3}[0-9]{1,3}").Match(ProUrl);

                    if (match != null && match.Success)
                    {
                        // True only when the matched text equals, as a string, one of the
                        // addresses Dns.GetHostAddresses returns for this machine's host name. A
                        // lookup failure raises SocketException, which this getter does not catch.
                        return Dns.GetHostAddresses(hostName).Select(ip => ip.ToString()).Any(ip => ip == match.Value);
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Verbose comes from userconfig.ini; the other switches are dictionary values stored as
        /// invariant boolean text.
        /// </summary>
        public static class Logging
        {
            /// <summary>
            /// Read-only here; there is no setter, so it changes only through an assignment to
            /// Config.UserConfig.
            /// </summary>
            public static bool Verbose => UserConfigCache.Get().LoggingVerbose;

            public static bool Fhir
            {
                // The dictionary key "Fhir.Log" is shared with whatever else reads it; a missing
                // value is turned into a bool by ToBooleanOrDefault.
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.Log").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.Log", value.ToStringInvariant());
            }

            public static bool EasyTI
            {
                // Uses the key "Ti.Log", while EasyTICards below uses "Ti.CardsLog", so the two
                // switches are independent.
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("Ti.Log").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("Ti.Log", value.ToStringInvariant());
            }

            public static bool EasyTICards
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("Ti.CardsLog").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("Ti.CardsLog", value.ToStringInvariant());
            }
        }

        /// <summary>
        /// Application-wide flags and values. Registry-backed members use the "App" key; the rest
        /// are strings in the session's user-management dictionary.
        /// </summary>
        public static class App
        {
            /// <summary>
            /// Returns a key from Storage on every access. Each caller wraps it in a using block,
            /// so the handle is disposed after a single read or write.
            /// </summary>
            private static RegistryKey RegistryKey => Storage.RegistryKey("App");

            /// <summary>
            /// Raised with a null sender because the properties are static. In this class only the
            /// QuickPrescriptionTransferDirectly setter raises it.
            /// </summary>
            public static event PropertyChangedEventHandler StaticPropertyChanged;
            
            /// <summary>
            /// CallerMemberName supplies the calling member's name when no argument is given; the
            /// one caller passes nameof explicitly instead.
            /// </summary>
            private static void NotifyStaticPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// PalliKey, EmergencyKey and ValdazaModeKey name dictionary entries holding Base64
            /// values that the hash checks below compare; DigaKey names a plain boolean text entry.
            /// </summary>
            public const string PalliKey = "ReleaseP";
            public const string EmergencyKey = "ReleaseE";
            public const string ValdazaModeKey = "ValdaZaMode";
            public const string DigaKey = "DigaMode";
            public const string NashipNumber = "Y/400/2401/36/672";
            public const int MaxOfflineLicenseValidity = 90;

            /// <summary>
            /// The dictionary flag acts as a master switch: when it is false, the result is false
            /// no matter what the user's UiConfig says.
            /// </summary>
            public static bool IsDigaMode
            {
                get {
                    var value = Singletons.Session.UserManagementClient.GetDictionaryValue(DigaKey).ToBooleanOrDefault();
                    // The ?. chain makes the null comparison true only when a current user and its
                    // UiConfig both exist. In that case, and only with the dictionary flag on, the
                    // user's own setting decides. With the flag on and no user, the result is
                    // true.
                    if (Singletons.Session.Current.User?.UiConfig?.IsDigaMode != null && value)
                        return Singletons.Session.Current.User.UiConfig.IsDigaMode;

                    return value;
                }
                
                // Writes only the dictionary flag; the per-user value is kept in the user's
                // UiConfig.
                set => Singletons.Session.UserManagementClient.SetDictionaryValue(DigaKey, value.ToStringInvariant()); 
            }
            
            /// <summary>
            /// DateTime.Year always lies between 1 and 9999, so the condition never holds. In
            /// effect this constructor reads InstallDate when App is first used, which stores the
            /// current time if no date is stored yet. InstallDate catches its own exceptions, so
            /// this read does not fail the type initializer.
            /// </summary>
            static App()
            {
                if (InstallDate.Year == -1)
                    throw new InvalidOperationException();
            }

            /// <summary>
            /// A read has a side effect on first use: a missing or empty "InstallDate" entry is
            /// replaced by the current local time and stored.
            /// </summary>
            public static DateTime InstallDate
            {
                get
                {
                    string value;

                    try
                    {
                        value = Singletons.Session.UserManagementClient.GetDictionaryValue("InstallDate");

                        if (string.IsNullOrEmpty(value))
                        {
                            var date = DateTime.Now;
                            // The text is written with DateTime.ToString() and read back with
                            // DateTime.Parse, both under the current culture. The stored format
                            // therefore follows the culture active when it was first written.
                            value = date.ToString();
                            Singletons.Session.UserManagementClient.SetDictionaryValue("InstallDate", value);
                        }

                        // A stored value that Parse rejects throws FormatException, which the
                        // catch below handles.
                        return DateTime.Parse(value);
                    }

                    catch
                    {
                        // Any exception from the dictionary calls or from Parse is logged and
                        // answered with the current time, which is not stored. The hash checks
                        // below then build their salt from today's date instead of a stored one.
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.GalsavanData, default(LogEntryType), "Could not determine InstallDate property, so the current date is set.");
                        return DateTime.Now;
                    }
                }
            }

            /// <summary>
            /// Read-only here; it changes only through an assignment to Config.UserConfig.
            /// </summary>
            public static bool SkipOnlineCheck => UserConfigCache.Get().SkipOnlineCheck;

            /// <summary>
            /// The setter follows the read-modify-write sequence on UserConfig, so it saves
            /// userconfig.ini and invalidates UserConfigCache.
            /// </summary>
            public static bool SkipSystemCheck
            {
                get => UserConfigCache.Get().SkipSystemCheck;
                set
                {
                    var userConfig = (UserConfig)UserConfigCache;
                    userConfig.SkipSystemCheck = value;
                    UserConfig = userConfig;
                }
            }

            /// <summary>
            /// Holds the text written by SetLastLogin, in the form "userName:encryptedPassword",
            /// under the App registry key.
            /// </summary>
            public static string LastLogin
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("LastLogin");
                    }
                }

                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("LastLogin", value);
                    }
                }
            }

            /// <summary>
            /// Nullable, read and written with the DateTime helpers of the registry key extensions
            /// under the App key.
            /// </summary>
            public static DateTime? UpdateReleaseDate
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetDateTimeValue("UpdateReleaseDate");
                    }
                }

                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetDateTimeValue("UpdateReleaseDate", value);
                    }
                }
            }

            /// <summary>
            /// Reads the first line of help\Datenschutz-Version.txt under the application root. It
            /// returns null with a warning if the root is unset, the path is null or the file is
            /// absent.
            /// </summary>
            public static string PrivacyPolicyCurrentVersion
            {
                get
                {
                    if(Storage.Paths.ApplicationRootDirectory != null)
                    {
                        var path = Storage.ApplicationRootDirectory("help", "Datenschutz-Version.txt");
                        if (path != null && System.IO.File.Exists(path))
                        {
                            // An empty file leaves ReadAllLines with no elements, so the index
                            // throws IndexOutOfRangeException, which is not caught here.
                            return System.IO.File.ReadAllLines(path)[0];
                        }
                    }
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.GalsavanLogin, default(LogEntryType), "File 'Datenschutz-Version' not found.");
                    return null;
                }
            }

            /// <summary>
            /// Stored as a plain string in the App key; PrivacyPolicyCurrentVersion gives the
            /// version read from the help file.
            /// </summary>
            public static string PrivacyPolicyAcceptedVersion
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("PrivacyPolicyAcceptedVersion");
                    }
                }

                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("PrivacyPolicyAcceptedVersion", value);
                    }
                }
            }

            /// <summary>
            /// True when the Base64 value under PalliKey decodes to the MD5 hash of a salt built
            /// from InstallDate. The salt is the four-byte BitConverter forms of Year, Month and
            /// Day, then four bytes of the uint constant: sixteen bytes in all.
            /// </summary>
            public static bool IsPalliative
            {
                get
                {
                    // BitConverter follows the machine's byte order, so on a little-endian machine
                    // a month of 3 contributes 03 00 00 00. InstallDate is read three times, each
                    // a separate dictionary call.
                    var salt = BitConverter.GetBytes(InstallDate.Year).Concat(BitConverter.GetBytes(InstallDate.Month), BitConverter.GetBytes(InstallDate.Day), BitConverter.GetBytes(0xDEADBEEF));
                    var release = Singletons.Session.UserManagementClient.GetDictionaryValue(PalliKey);

                    // A null value means the entry is unset and gives false. An empty string
                    // decodes to an empty array and also gives false.
                    if (release != null)
                    {
                        // Text that is not valid Base64 makes Convert.FromBase64String throw
                        // FormatException, which this getter does not catch.
                        var releaseBytes = Convert.FromBase64String(release);
                        if (releaseBytes != null && releaseBytes.Length > 0)
                        {
                            // The decoded bytes are compared with the raw sixteen-byte MD5 digest,
                            // and the result of Compare is returned unchanged.
                            return releaseBytes.Compare(Hashes.ComputeRaw(salt, HashType.Md5));
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// Same check as IsPalliative, with the same salt, reading EmergencyKey instead. The
            /// expected bytes depend only on InstallDate, so the value that passes one of the three
            /// checks is the same for the other two.
            /// </summary>
            public static bool IsEmergency
            {
                get
                {
                    var salt = BitConverter.GetBytes(InstallDate.Year).Concat(BitConverter.GetBytes(InstallDate.Month), BitConverter.GetBytes(InstallDate.Day), BitConverter.GetBytes(0xDEADBEEF));
                    var release = Singletons.Session.UserManagementClient.GetDictionaryValue(EmergencyKey);

                    if (release != null)
                    {
                        var releaseBytes = Convert.FromBase64String(release);
                        if (releaseBytes != null && releaseBytes.Length > 0)
                        {
                            return releaseBytes.Compare(Hashes.ComputeRaw(salt, HashType.Md5));
                        }
                    }
                    
                    return false;
                }
            }

            /// <summary>
            /// Third copy of the check, reading ValdazaModeKey; only the dictionary key differs
            /// from IsPalliative and IsEmergency.
            /// </summary>
            public static bool IsValdaza
            {
                get
                {
                    var salt = BitConverter.GetBytes(InstallDate.Year).Concat(BitConverter.GetBytes(InstallDate.Month), BitConverter.GetBytes(InstallDate.Day), BitConverter.GetBytes(0xDEADBEEF));
                    var release = Singletons.Session.UserManagementClient.GetDictionaryValue(ValdazaModeKey);

                    if (release != null)
                    {
                        var releaseBytes = Convert.FromBase64String(release);
                        if (releaseBytes != null && releaseBytes.Length > 0)
                        {
                            return releaseBytes.Compare(Hashes.ComputeRaw(salt, HashType.Md5));
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// True only when the emergency check passes and no user is current, so logging in
            /// turns it off even while IsEmergency stays true.
            /// </summary>
            public static bool IsEmergencyOffline => IsEmergency && Singletons.Session.Current.User == null;

            /// <summary>
            /// The installation serves a pharmacy (dictionary value "IsPharmacy").
            /// </summary>
            public static bool IsPharmacy => Singletons.Session.UserManagementClient.GetDictionaryValue("IsPharmacy").ToBooleanOrDefault();

            /// <summary>
            /// The installation serves a hospital (dictionary value "IsHospital").
            /// </summary>
            public static bool IsHospital => Singletons.Session.UserManagementClient.GetDictionaryValue("IsHospital").ToBooleanOrDefault();

            /// <summary>
            /// The only App setter that raises StaticPropertyChanged, so bindings to the other App
            /// properties are not notified when they change.
            /// </summary>
            public static bool QuickPrescriptionTransferDirectly
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("QuickPrescriptionTransferDirectly").ToBooleanOrDefault();
                set
                {
                    // The notification is raised only after the dictionary write returns; if that
                    // write throws, listeners are not told.
                    Singletons.Session.UserManagementClient.SetDictionaryValue("QuickPrescriptionTransferDirectly", value.ToStringInvariant());
                    NotifyStaticPropertyChanged(nameof(QuickPrescriptionTransferDirectly));
                }
            }

            /// <summary>
            /// Like most flags below, a plain dictionary boolean: written as invariant text and
            /// read back with ToBooleanOrDefault.
            /// </summary>
            public static bool StartupHouseList
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("StartupHouseList").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("StartupHouseList", value.ToStringInvariant());
            }

            /// <summary>
            /// The three electronic-prescription flags are independent dictionary entries; this
            /// class does not enforce any combination of them.
            /// </summary>
            public static bool UseElectronicPrescriptionByDefault
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("UseElectronicPrescriptionByDefault").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("UseElectronicPrescriptionByDefault", value.ToStringInvariant());
            }

            public static bool UseGalsavanForCreationElectronicPrescription
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("UseGalsavanForCreationElectronicPrescription").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("UseGalsavanForCreationElectronicPrescription", value.ToStringInvariant());
            }

            public static bool UseElectronicPrescriptionStandAlone
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("UseElectronicPrescriptionStandAlone").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("UseElectronicPrescriptionStandAlone", value.ToStringInvariant());
            }

            /// <summary>
            /// Stored and returned as given, with no conversion or path check.
            /// </summary>
            public static string EPrescriptionsStoragePath
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("EPrescriptionsStoragePath");
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("EPrescriptionsStoragePath", value);
            }

            /// <summary>
            /// Dictionary flag with the same text format as the other App booleans; nothing in this
            /// class sets it.
            /// </summary>
            public static bool DatabaseMigrationComplete
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("DatabaseMigrationComplete").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("DatabaseMigrationComplete", value.ToStringInvariant());
            }

            public static bool IsAutomaticUpdateEnabled
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("IsAutomaticUpdateEnabled").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("IsAutomaticUpdateEnabled", value.ToStringInvariant());
            }

            /// <summary>
            /// A value of 2 h 30 min is written as "02:30:00" and parses back under "hh\:mm\:ss".
            /// Values with a day part or fractional seconds get extra text in TimeSpan's default
            /// format, which that pattern does not accept.
            /// </summary>
            public static TimeSpan? AutomaticUpdateInstallTime
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("AutomaticUpdateInstallTime").ToTimeSpan("hh\\:mm\\:ss");
                // A null value is written as the empty string, because Nullable.ToString returns
                // "" when no value is present.
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("AutomaticUpdateInstallTime", value.ToString());
            }

            /// <summary>
            /// Stored as given, like AutomaticUpdateHost below; neither is checked here.
            /// </summary>
            public static string AutomaticUpdateDownloadFolder
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("AutomaticUpdateDownloadFolder");
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("AutomaticUpdateDownloadFolder", value);
            }

            public static bool AutomaticUpdateDirectDownload
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("AutomaticUpdateDirectDownload").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("AutomaticUpdateDirectDownload", value.ToStringInvariant());
            }

            public static string AutomaticUpdateHost
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("AutomaticUpdateHost");
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("AutomaticUpdateHost", value);
            }

            /// <summary>
            /// Another dictionary boolean read with ToBooleanOrDefault and written as invariant
            /// text.
            /// </summary>
            public static bool KeepWindowInBackgroundOnPVSDataTransfer
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("KeepWindowInBackgroundOnPVSDataTransfer").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("KeepWindowInBackgroundOnPVSDataTransfer", value.ToStringInvariant());
            }

            public static bool UseMultipleBSNRs
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("UseMultipleBSNRs").ToBooleanOrDefault();
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("UseMultipleBSNRs", value.ToStringInvariant());
            }

            /// <summary>
            /// Joins the user name and the encrypted password with a colon and stores the result in
            /// LastLogin. The registry therefore never holds the plain password; StaticEncryption
            /// produces the stored form.
            /// </summary>
            public static void SetLastLogin(string userName, string password)
            {
                LastLogin = userName + ":" + ValbeRia.IO.StaticEncryption.EncryptString(password);
            }
        }

        /// <summary>
        /// One-off flags kept under the "Patches" registry key; each read and each write opens the
        /// key anew.
        /// </summary>
        public static class Patches
        {
            private static RegistryKey RegistryKey => Storage.RegistryKey("Patches");

            public static bool ProductSearchAutoCompleteCacheExcludeNumbers
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetBooleanValue("ProductSearchAutoCompleteCacheExcludeNumbers");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetBooleanValue("ProductSearchAutoCompleteCacheExcludeNumbers", value);
                    }
                }
            }

            /// <summary>
            /// A boolean registry flag under Patches, kept apart from Database.MedicPartnerId,
            /// which lives in config.ini.
            /// </summary>
            public static bool MedicPartnerIdUpdated
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetBooleanValue("MedicPartnerIdUpdated");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetBooleanValue("MedicPartnerIdUpdated", value);
                    }
                }
            }
        }

        /// <summary>
        /// Printer settings for five prescription forms: Insured, Private, Green, Narcotic and
        /// Thalidomide. Each form has a printer name, top and left offsets, paper source,
        /// orientation, paper size and copy count, stored under the "Printer" registry key.
        /// </summary>
        public static class Printer
        {
            private static RegistryKey RegistryKey => Storage.RegistryKey("Printer");

            /// <summary>
            /// Kept in the session dictionary rather than the registry, and read with true passed
            /// to ToBooleanOrDefault; PrescriptionPdfBackground does the same.
            /// </summary>
            public static bool EnablePrinting
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("EnablePrinting").ToBooleanOrDefault(true);
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("EnablePrinting", value.ToStringInvariant());
            }

            /// <summary>
            /// Each property below opens the key for a single value, so reading one form's full set
            /// of settings opens it seven times.
            /// </summary>
            public static string InsuredPrinter
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("InsuredPrinter");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("InsuredPrinter", value);
                    }
                }
            }

            /// <summary>
            /// The getter passes 0 as the default for the offsets; the copy counts pass 1, and the
            /// paper source and size getters pass no default.
            /// </summary>
            public static int InsuredTop
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("InsuredTop", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("InsuredTop", value);
                    }
                }
            }

            public static int InsuredLeft
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("InsuredLeft", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("InsuredLeft", value);
                    }
                }
            }

            /// <summary>
            /// Nullable, so a source that was never chosen reads as no value instead of a number.
            /// </summary>
            public static int? InsuredPaperSourceRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("InsuredPaperSourceRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("InsuredPaperSourceRawKind", value);
                    }
                }
            }

            /// <summary>
            /// The stored integer is cast straight to PaperOrientation, with no check that it
            /// matches a defined member.
            /// </summary>
            public static PaperOrientation InsuredPaperOrientation
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return (PaperOrientation)registryKey.GetInt32Value("InsuredPaperOrientation");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("InsuredPaperOrientation", (int)value);
                    }
                }
            }

            public static int? InsuredPaperSizeRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("InsuredPaperSizeRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("InsuredPaperSizeRawKind", value);
                    }
                }
            }

            /// <summary>
            /// The getter passes 1 as the default copy count.
            /// </summary>
            public static int InsuredNumberOfCopies
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("InsuredNumberOfCopies", 1);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("InsuredNumberOfCopies", value);
                    }
                }
            }

            /// <summary>
            /// The Private group mirrors the Insured group value for value under its own names;
            /// GetPrinter selects it for PrescriptionType.Private.
            /// </summary>
            public static string PrivatePrinter
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("PrivatePrinter");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("PrivatePrinter", value);
                    }
                }
            }

            public static int PrivateTop
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("PrivateTop", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("PrivateTop", value);
                    }
                }
            }

            public static int PrivateLeft
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("PrivateLeft", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("PrivateLeft", value);
                    }
                }
            }

            public static int? PrivatePaperSourceRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("PrivatePaperSourceRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("PrivatePaperSourceRawKind", value);
                    }
                }
            }

            public static PaperOrientation PrivatePaperOrientation
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return (PaperOrientation)registryKey.GetInt32Value("PrivatePaperOrientation");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("PrivatePaperOrientation", (int)value);
                    }
                }
            }

            public static int? PrivatePaperSizeRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("PrivatePaperSizeRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("PrivatePaperSizeRawKind", value);
                    }
                }
            }

            public static int PrivateNumberOfCopies
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("PrivateNumberOfCopies", 1);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("PrivateNumberOfCopies", value);
                    }
                }
            }

            /// <summary>
            /// The Green group, selected by GetPrinter for PrescriptionType.Green, with the same
            /// seven values and defaults.
            /// </summary>
            public static string GreenPrinter
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("GreenPrinter");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("GreenPrinter", value);
                    }
                }
            }

            public static int GreenTop
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("GreenTop", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("GreenTop", value);
                    }
                }
            }

            public static int GreenLeft
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("GreenLeft", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("GreenLeft", value);
                    }
                }
            }

            public static int? GreenPaperSourceRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("GreenPaperSourceRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("GreenPaperSourceRawKind", value);
                    }
                }
            }

            public static PaperOrientation GreenPaperOrientation
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return (PaperOrientation)registryKey.GetInt32Value("GreenPaperOrientation");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("GreenPaperOrientation", (int)value);
                    }
                }
            }

            public static int? GreenPaperSizeRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("GreenPaperSizeRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("GreenPaperSizeRawKind", value);
                    }
                }
            }

            public static int GreenNumberOfCopies
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("GreenNumberOfCopies", 1);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("GreenNumberOfCopies", value);
                    }
                }
            }

            /// <summary>
            /// The Narcotic group, selected for PrescriptionType.Narcotic, with the same layout and
            /// defaults.
            /// </summary>
            public static string NarcoticPrinter
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("NarcoticPrinter");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("NarcoticPrinter", value);
                    }
                }
            }

            public static int NarcoticTop
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("NarcoticTop", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("NarcoticTop", value);
                    }
                }
            }

            public static int NarcoticLeft
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("NarcoticLeft", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("NarcoticLeft", value);
                    }
                }
            }

            public static int? NarcoticPaperSourceRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("NarcoticPaperSourceRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("NarcoticPaperSourceRawKind", value);
                    }
                }
            }

            public static PaperOrientation NarcoticPaperOrientation
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return (PaperOrientation)registryKey.GetInt32Value("NarcoticPaperOrientation");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("NarcoticPaperOrientation", (int)value);
                    }
                }
            }

            public static int? NarcoticPaperSizeRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("NarcoticPaperSizeRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("NarcoticPaperSizeRawKind", value);
                    }
                }
            }

            public static int NarcoticNumberOfCopies
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("NarcoticNumberOfCopies", 1);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("NarcoticNumberOfCopies", value);
                    }
                }
            }

            /// <summary>
            /// The Thalidomide group, selected for PrescriptionType.Thalidomide, with the same
            /// layout and defaults.
            /// </summary>
            public static string ThalidomidePrinter
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetStringValue("ThalidomidePrinter");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("ThalidomidePrinter", value);
                    }
                }
            }

            public static int ThalidomideTop
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("ThalidomideTop", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ThalidomideTop", value);
                    }
                }
            }

            public static int ThalidomideLeft
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("ThalidomideLeft", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ThalidomideLeft", value);
                    }
                }
            }

            public static int? ThalidomidePaperSourceRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("ThalidomidePaperSourceRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ThalidomidePaperSourceRawKind", value);
                    }
                }
            }

            public static PaperOrientation ThalidomidePaperOrientation
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return (PaperOrientation)registryKey.GetInt32Value("ThalidomidePaperOrientation");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ThalidomidePaperOrientation", (int)value);
                    }
                }
            }

            public static int? ThalidomidePaperSizeRawKind
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("ThalidomidePaperSizeRawKind");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ThalidomidePaperSizeRawKind", value);
                    }
                }
            }

            public static int ThalidomideNumberOfCopies
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("ThalidomideNumberOfCopies", 1);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ThalidomideNumberOfCopies", value);
                    }
                }
            }

            /// <summary>
            /// Stored under a "Fhir." key in the session dictionary, read with true passed to
            /// ToBooleanOrDefault.
            /// </summary>
            public static bool PrescriptionPdfBackground
            {
                get => Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.PrescriptionPdfBackground").ToBooleanOrDefault(true);
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.PrescriptionPdfBackground", value.ToStringInvariant());
            }

            /// <summary>
            /// All stamps share one dictionary string under "Stamp". The array is written with
            /// Stamp.Serialize and rebuilt by Stamp.Deserialize on every read.
            /// </summary>
            public static Stamp[] Stamps
            {
                get => Stamp.Deserialize(Singletons.Session.UserManagementClient.GetDictionaryValue("Stamp"));
                set => Singletons.Session.UserManagementClient.SetDictionaryValue("Stamp", Stamp.Serialize(value));
            }

            /// <summary>
            /// Fills all seven out values from the settings group for the given type and returns
            /// whether that group's printer name is installed. The out values are filled even when
            /// it returns false. Insured, DiGA and InsuredAuxiliary share the Insured group.
            /// </summary>
            public static bool GetPrinter(PrescriptionType type, out string printer, out int? paperSourceRawKind, out PaperOrientation paperOrientation, out int? paperSize, out int numberofCopies, out int top, out int left)
            {
                // The installed-printer list is taken once per call. Enumerable.Contains uses
                // default string equality, so names must match exactly, including case.
                var printers = PrinterSettings.InstalledPrinters.ToArray<string>();

                switch (type)
                {
                    case PrescriptionType.Private:
                        printer = PrivatePrinter;
                        paperSourceRawKind = PrivatePaperSourceRawKind;
                        paperOrientation = PrivatePaperOrientation;
                        top = PrivateTop;
                        left = PrivateLeft;
                        paperSize = PrivatePaperSizeRawKind;
                        numberofCopies = PrivateNumberOfCopies;

                        // The printer name is read from the registry again for this check,
                        // separately from the out value assigned above.
                        return printers.Contains(PrivatePrinter);

                    case PrescriptionType.Insured:
                    case PrescriptionType.DiGA:
                    case PrescriptionType.InsuredAuxiliary:
                        printer = InsuredPrinter;
                        paperSourceRawKind = InsuredPaperSourceRawKind;
                        paperOrientation = InsuredPaperOrientation;
                        top = InsuredTop;
                        left = InsuredLeft;
                        paperSize = InsuredPaperSizeRawKind;
                        numberofCopies = InsuredNumberOfCopies;

                        return printers.Contains(InsuredPrinter);

                    case PrescriptionType.Green:
                        printer = GreenPrinter;
                        paperSourceRawKind = GreenPaperSourceRawKind;
                        paperOrientation = GreenPaperOrientation;
                        top = GreenTop;
                        left = GreenLeft;
                        paperSize = GreenPaperSizeRawKind;
                        numberofCopies = GreenNumberOfCopies;

                        return printers.Contains(GreenPrinter);

                    case PrescriptionType.Narcotic:
                        printer = NarcoticPrinter;
                        paperSourceRawKind = NarcoticPaperSourceRawKind;
                        paperOrientation = NarcoticPaperOrientation;
                        top = NarcoticTop;
                        left = NarcoticLeft;
                        paperSize = NarcoticPaperSizeRawKind;
                        numberofCopies = NarcoticNumberOfCopies;

                        return printers.Contains(NarcoticPrinter);

                    case PrescriptionType.Thalidomide:
                        printer = ThalidomidePrinter;
                        paperSourceRawKind = ThalidomidePaperSourceRawKind;
                        paperOrientation = ThalidomidePaperOrientation;
                        top = ThalidomideTop;
                        left = ThalidomideLeft;
                        paperSize = ThalidomidePaperSizeRawKind;
                        numberofCopies = ThalidomideNumberOfCopies;

                        return printers.Contains(ThalidomidePrinter);
                }

                // Reached for any PrescriptionType value without a case above. A new enum member
                // needs a case here or this exception is thrown.
                throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Scanner settings are loaded once in the static constructor and then served from static
        /// fields. The getters never reread the registry, so changes made there by other means are
        /// not seen while the process runs.
        /// </summary>
        public static class Scanner
        {
            private static RegistryKey RegistryKey => Storage.RegistryKey("Scanner");

            private static string _ScannerName;
            public static string ScannerName
            {
                get => _ScannerName;
                set
                {
                    // The registry write comes first. If it throws, the field and the event are
                    // skipped, so the in-memory value never runs ahead of the stored one.
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("ScannerName", value);
                    }

                    _ScannerName = value;
                    // Raised after every assignment, even when the new value equals the old one.
                    ScannerChanged?.Invoke(null, EventArgs.Empty);
                }
            }

            private static bool _IsManualScanningEnabled;
            public static bool IsManualScanningEnabled
            {
                get => _IsManualScanningEnabled;
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetBooleanValue("IsManualScanningEnabled", value);
                    }

                    _IsManualScanningEnabled = value;
                    ScannerChanged?.Invoke(null, EventArgs.Empty);
                }
            }

            private static bool _IsClipboardScanningEnabled;
            public static bool IsClipboardScanningEnabled
            {
                get => _IsClipboardScanningEnabled;
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetBooleanValue("IsClipboardScanningEnabled", value);
                    }

                    _IsClipboardScanningEnabled = value;
                    ScannerChanged?.Invoke(null, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Raised with a null sender and empty arguments by each of the three setters, so
            /// handlers are not told which setting changed.
            /// </summary>
            public static event EventHandler ScannerChanged;

            /// <summary>
            /// Runs before the first access to any Scanner member and fills all three fields from
            /// the "Scanner" key in one opening.
            /// </summary>
            static Scanner()
            {
                using (var registryKey = RegistryKey)
                {
                    _ScannerName = registryKey.GetStringValue("ScannerName");
                    _IsManualScanningEnabled = registryKey.GetBooleanValue("IsManualScanningEnabled");
                    _IsClipboardScanningEnabled = registryKey.GetBooleanValue("IsClipboardScanningEnabled");
                }
            }
        }

        /// <summary>
        /// View-related state under the "ViewState" registry key, plus the per-user UiConfig kept
        /// on the session's current user.
        /// </summary>
        public static class ViewState
        {
            private static RegistryKey RegistryKey => Storage.RegistryKey("ViewState");

            /// <summary>
            /// Used only by CurrentUiConfig to send the user record to the server; its constructor
            /// argument is 1000.
            /// </summary>
            private static readonly Deferrer UiConfigDeferrer = new Deferrer(1000);
            /// <summary>
            /// Each read builds a new UiConfig from the stored registry string. Setting it stores
            /// value?.AsString(), so a null value passes null to SetStringValue, and then raises
            /// UiConfigChanged.
            /// </summary>
            public static UiConfig UiConfig
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return new UiConfig(registryKey.GetStringValue("UiConfig"));
                    }
                }

                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetStringValue("UiConfig", value?.AsString());
                    }

                    UiConfigChanged?.Invoke(null, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Reads the current user's UiConfig when there is one and falls back to the registry
            /// copy otherwise.
            /// </summary>
            public static UiConfig CurrentUiConfig
            {
                get => Singletons.Session.Current.User?.UiConfig ?? UiConfig;

                set
                {
                    // The registry is written first. The user's UiConfig is then set from the
                    // UiConfig getter, an object rebuilt from the stored string rather than the
                    // one passed in.
                    UiConfig = value;

                    if (Singletons.Session.Current.IsLoggedIn)
                    {
                        Singletons.Session.Current.User.UiConfig = UiConfig;
                    }

                    // UiConfigChanged is raised here and also inside the UiConfig setter, so each
                    // assignment to CurrentUiConfig raises it twice.
                    UiConfigChanged?.Invoke(null, EventArgs.Empty);

                    // The server update goes through UiConfigDeferrer rather than running inline.
                    // The lambda checks IsLoggedIn again when it runs and sends
                    // Singletons.Session.Current.User as it is at that moment.
                    UiConfigDeferrer.Invoke(() =>
                    {
                        if (Singletons.Session.Current.IsLoggedIn)
                        {
                            Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, true);
                        }
                    });
                }
            }

            public static event EventHandler UiConfigChanged;

            /// <summary>
            /// Registry flags recording that a dialog has been shown; this one and AmtsDialogShown
            /// are plain booleans under ViewState.
            /// </summary>
            public static bool MinimumScreenSizeWarningShown
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetBooleanValue("MinimumScreenSizeWarningShown");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetBooleanValue("MinimumScreenSizeWarningShown", value);
                    }
                }
            }

            public static bool AmtsDialogShown
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetBooleanValue("AmtsDialogShown");
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetBooleanValue("AmtsDialogShown", value);
                    }
                }
            }

            /// <summary>
            /// Position and size of the main window, held in static fields and written to the
            /// "ViewState\MainWindow" subkey by a Deferrer constructed with 500 and a save action.
            /// </summary>
            public static class MainWindow
            {
                private static readonly Deferrer Deferrer;

                static MainWindow()
                {
                    // The save action reads the five fields when it runs, so it writes whatever
                    // values the most recent setters left, not the values of any particular call.
                    Deferrer = new Deferrer(500, () =>
                    {
                        using (var registryKey = RegistryKey)
                        {
                            registryKey.SetBooleanValue("IsMaximized", _IsMaximized);
                            registryKey.SetInt32Value("Width", _Width);
                            registryKey.SetInt32Value("Height", _Height);
                            registryKey.SetInt32Value("Left", _Left);
                            registryKey.SetInt32Value("Top", _Top);
                        }
                    });

                    // The initial values are loaded directly into the fields, not through the
                    // setters, so loading does not ask the Deferrer to save.
                    using (var registryKey = RegistryKey)
                    {
                        _IsMaximized = registryKey.GetBooleanValue("IsMaximized");
                        _Width = registryKey.GetInt32Value("Width");
                        _Height = registryKey.GetInt32Value("Height");
                        _Left = registryKey.GetInt32Value("Left");
                        _Top = registryKey.GetInt32Value("Top");
                    }
                }

                /// <summary>
                /// Path.Combine joins the subkey names with a backslash on Windows, giving a nested
                /// key below ViewState.
                /// </summary>
                private static RegistryKey RegistryKey => Storage.RegistryKey(System.IO.Path.Combine("ViewState", "MainWindow"));

                private static bool _IsMaximized;
                public static bool IsMaximized
                {
                    get => _IsMaximized;
                    set
                    {
                        // Each setter updates only its own field and calls InvokeDefault; all five
                        // values are written together by the save action.
                        _IsMaximized = value;
                        Deferrer.InvokeDefault();
                    }
                }

                /// <summary>
                /// Width, Height, Left and Top are nullable, so a size or position that was never
                /// stored reads as no value.
                /// </summary>
                private static int? _Width;
                public static int? Width
                {
                    get => _Width;
                    set
                    {
                        _Width = value;
                        Deferrer.InvokeDefault();
                    }
                }

                private static int? _Height;
                public static int? Height
                {
                    get => _Height;
                    set
                    {
                        _Height = value;
                        Deferrer.InvokeDefault();
                    }
                }

                private static int? _Left;
                public static int? Left
                {
                    get => _Left;
                    set
                    {
                        _Left = value;
                        Deferrer.InvokeDefault();
                    }
                }

                private static int? _Top;
                public static int? Top
                {
                    get => _Top;
                    set
                    {
                        _Top = value;
                        Deferrer.InvokeDefault();
                    }
                }
            }
        }

        /// <summary>
        /// Installation state under the "Install" registry key.
        /// </summary>
        public static class Install
        {
            private static RegistryKey RegistryKey => Storage.RegistryKey("Install");

            /// <summary>
            /// Integer read with 0 passed as the default and written back unchanged; this class
            /// gives no meaning to other values.
            /// </summary>
            public static int ForceInstall
            {
                get
                {
                    using (var registryKey = RegistryKey)
                    {
                        return registryKey.GetInt32Value("ForceInstall", 0);
                    }
                }
                set
                {
                    using (var registryKey = RegistryKey)
                    {
                        registryKey.SetInt32Value("ForceInstall", value);
                    }
                }
            }
        }
    }
}
