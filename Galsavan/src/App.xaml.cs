using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Results;
using GalsavanData.UserManagement.Sql;
using ZalvoVel.IO.Interop.RawInput;
using ValbeRia.Logging;
using ValbeRia.Sql;

namespace Galsavan
{
    /// <summary>
    /// The program: reads its command line, hands it to a running instance or starts this one
    /// (settings, database set-up, care checks, main window).
    /// </summary>
    public partial class App : Application
    {
        public static bool IsData4Care { get; private set; }
        public static bool IsData4Doc => !IsData4Care;
        public static string ProductName => IsData4Care ? "data4care" : "data4doc";

        public static SingleInstance SingleInstance { get; private set; }
        public static event EventHandler<string> SingleInstanceMessageReceived;
        public static SplashScreen SplashScreen { get; private set; }
        public static RawInput RawInput { get; set; }
        public static bool IsRawInputPaused { get; set; }
        public static bool IsMainWindowLoaded { get; set; }

        // Hand-over from the practice system and the e-prescription data file
        public static string CommandLineBundleId { get; private set; }
        public static string CommandLineBundleUrl { get; private set; }
        public static string CommandLineBundleLogin { get; private set; }
        public static string CommandLineBundlePassword { get; private set; }
        public static bool BundleNoValidation { get; set; }
        public static string ErpDataJsonFileFullName { get; private set; }

        // Activation popups asked for on the command line; the popups check the keys themselves.
        public static bool IsPalliativeActivation { get; private set; }
        public static bool IsEmergencyActivation { get; private set; }
        public static bool IsValdazaActivation { get; private set; }

        public static bool IsRestDebugEnabledOnStartup { get; private set; }
        public static bool IsAppUpdateSimulationEnabled { get; private set; }
        public static bool IsDataUpdateSimulationEnabled { get; private set; }
        public static bool IsInstantAppUpdateSimulationEnabled { get; private set; }
        public static bool IsInstantDataUpdateSimulationEnabled { get; private set; }

        private static bool IsRestart;
        private static string InstallProData;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ParseCommandLine(e.Args);

            // A second start hands its command line to the running instance and ends.
            SingleInstance = new SingleInstance(ProductName, IsRestart);
            if (!SingleInstance.IsFirstInstance)
            {
                SingleInstance.Send(CommandLineMessage());
                Shutdown();
                return;
            }
            SingleInstance.MessageReceived += (sender, message) => SingleInstanceMessageReceived?.Invoke(sender, message);

            DispatcherUnhandledException += (sender, args) =>
            {
                HandleException(args.Exception);
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => HandleException(args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                HandleException(args.Exception);
                args.SetObserved();
            };

            CheckSettings();
            SetUpDatabase();

            SplashScreen = new SplashScreen("Resources/Images/SplashScreen.png");
            SplashScreen.Show(false, true);

            MainWindow window = new MainWindow();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            if (IsData4Care)
            {
                StartCareChecks();
            }
            window.Show();
        }

        /// <summary>
        /// Logs an exception of any thread and shows it in the exception window.
        /// </summary>
        public static void HandleException(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            Log.Exception(LogEntrySeverity.Error, LogEntrySource.Application, exception);
            Current?.Dispatcher.InvokeAsync(() => Singletons.ViewModels.ExceptionWindow.Show(exception));
        }

        /// <summary>
        /// Switches are "-name" or "-name value", e.g. -bundleid 42 -url http://127.0.0.1:5108/ -nv.
        /// </summary>
        private static void ParseCommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[i + 1] : null;
                switch (args[i].TrimStart('-', '/').ToLowerInvariant())
                {
                    case "data4care": IsData4Care = true; break;
                    case "restart": IsRestart = true; break;
                    case "bundleid": CommandLineBundleId = value; break;
                    case "url": CommandLineBundleUrl = value; break;
                    case "login": CommandLineBundleLogin = value; break;
                    case "password": CommandLineBundlePassword = value; break;
                    case "nv": BundleNoValidation = true; break;
                    case "erpdata": ErpDataJsonFileFullName = value != null ? Path.GetFullPath(value) : null; break;
                    case "installpro": InstallProData = value; break;
                    case "activatepalliative": IsPalliativeActivation = true; break;
                    case "activateemergency": IsEmergencyActivation = true; break;
                    case "activatevaldaza": IsValdazaActivation = true; break;
                    case "restdebug": IsRestDebugEnabledOnStartup = true; break;
                    case "simulateappupdate": IsAppUpdateSimulationEnabled = true; break;
                    case "simulatedataupdate": IsDataUpdateSimulationEnabled = true; break;
                    case "simulateinstantappupdate": IsInstantAppUpdateSimulationEnabled = true; break;
                    case "simulateinstantdataupdate": IsInstantDataUpdateSimulationEnabled = true; break;
                    default: continue;
                }
                if (value != null)
                {
                    i++;
                }
            }
            IsData4Care |= string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "data4care", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The message for the running instance, as MainWindowViewModel reads it ("name:data");
        /// empty when there is nothing to hand over, which brings its window to the front.
        /// </summary>
        private static string CommandLineMessage()
        {
            if (CommandLineBundleId != null)
            {
                return "bundleid:" + CommandLineBundleId
                    + (CommandLineBundleUrl != null ? ";url=" + CommandLineBundleUrl : "")
                    + (CommandLineBundleLogin != null ? ";login=" + CommandLineBundleLogin : "")
                    + (CommandLineBundlePassword != null ? ";password=" + CommandLineBundlePassword : "")
                    + (BundleNoValidation ? ";nv=1" : "");
            }
            if (ErpDataJsonFileFullName != null)
            {
                return "erpdata:" + ErpDataJsonFileFullName;
            }
            return InstallProData != null ? "installpro:" + InstallProData : "";
        }

        /// <summary>
        /// Gives the Windows user the shipped userconfig.ini on the first start, then loads both
        /// settings files; an invalid file is reported by the main window.
        /// </summary>
        private static void CheckSettings()
        {
            string userConfig = Storage.AppDataDirectory("config", "userconfig.ini");
            string shippedUserConfig = Storage.ApplicationDirectory("config", "userconfig.ini");
            if (!File.Exists(userConfig) && File.Exists(shippedUserConfig))
            {
                File.Copy(shippedUserConfig, userConfig);
            }
            Config.ServerConfig.ApplyServerUrls();
            _ = Config.UserConfig;
        }

        /// <summary>
        /// With the database on this computer, unreachable and its PostgreSQL service not
        /// registered, sets PostgreSQL up: on a PostgreSQL installation found in the registry, or
        /// as a new installation.
        /// </summary>
        private static void SetUpDatabase()
        {
            SqlConnectionString connection = Config.Database.ConnectionString;
            string host = connection.Host?.ToLowerInvariant();
            if (host is not ("127.0.0.1" or "localhost" or "::1") && !string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The service check first: the connection test creates a client, which registers itself.
            if (ServiceController.GetServices().Any(service => service.ServiceName == PostgreSqlDataSource.ServiceName)
                || new UserManagementClient(connection, 90, false).TestConnection() == SqlConnectionTestResult.Success)
            {
                return;
            }
            Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, "No database found, starting the PostgreSQL set-up.");
            using RegistryKey installations = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PostgreSQL\Installations");
            foreach (string name in installations?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using RegistryKey installation = installations.OpenSubKey(name);
                if (installation?.GetValue("Base Directory") is string baseDirectory && Directory.Exists(baseDirectory))
                {
                    new PostgresExistingInstallationDialog(baseDirectory, installation.GetValue("Version") as string).ShowDialog();
                    return;
                }
            }
            new PostgresInstallationDialog().ShowDialog();
        }

        /// <summary>
        /// Care edition: the login through the care account, the background licence check, and after
        /// each login the licence check and then the workstation's session within the licensed
        /// number of sessions.
        /// </summary>
        private static void StartCareChecks()
        {
            Singletons.Session.UserManagementClient.CareClient = Singletons.Session.CareClient;
            Singletons.ViewModels.MainWindow.InitializeData4careLicenseCheck();
            Singletons.Session.Current.OnLogin += (sender, args) =>
            {
                UserManagementClient client = Singletons.Session.UserManagementClient;
                string hardwareId = SecureHardwareIdManager.GetOrCreateHardwareId();
                Singletons.Session.Current.Workstation ??= client.GetWorkstations().FirstOrDefault(workstation => workstation.HardwareId == hardwareId);
                try
                {
                    Singletons.ViewModels.MainWindow.UpdateCareLicense();
                }
                catch (Exception e)
                {
                    // The session check below runs whatever the licence update does.
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while checking data4care license.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
                }
                if (Singletons.Session.Current.Workstation == null)
                {
                    Singletons.ViewModels.MainWindow.CheckIfCareSystemRegistered();
                }
                else if (!client.CreateOrUpdateSessionForWorkstation(Singletons.Session.Current.Workstation, Config.ViewState.CurrentUiConfig))
                {
                    new Care.PopupCareSessionLimitWarning(client.GetMaxAllowedSessions(Config.ViewState.CurrentUiConfig)).Show();
                }
            };
        }
    }
}
