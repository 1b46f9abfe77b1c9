/*
 * Builds the main window's state. The constructor tests the database, may migrate data and stop
 * the local MSSQL service, and creates the sub-models. It then starts refresh timers and
 * background update threads, or ends the process on a fatal connection status. Menu commands
 * switch on a string parameter and throw ArgumentException for unknown values. Session, login and
 * patient events all lead to UpdatePatient, which rebuilds the prescription patient, the plan
 * author, the plan patient and each document's billing flags. Process messages and scanner input
 * feed bundles, install requests and medication plans into PatientModel and PrescriptionModel.
 * Update and care-licence checks throttle themselves and store their results as edited copies of
 * UiConfig.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using ZalvoVel;
using ZalvoVel.Extensions;
using System.Security;
using ZalvoVel.UI;
using ZalvoVel.UI.Dialogs;
using ObnoNix.Models;
using ObnoNix.UI;
using Galsavan.Helper;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using ValbeRia.Fhir;
using ValbeRia.IO;
using ValbeRia.Json;
using ValbeRia.Logging;
using ValbeRia.Sql;
using ZalvoVel.Data;
using Npgsql;
using Galsavan.Properties;
using GalsavanData.Configuration;
using GalsavanData.DataService;
using GalsavanData.Dalverex;
using GalsavanData.Dalverex.Entities;
using GalsavanData.Dalverex.Results;
using GalsavanData.Care.Results;
using ZalvoVel.IO;
using ValbeRia.Fhir.Entities.Stu3;
using GalsavanData.Update;
using ValbeRia.Data;
using System.Runtime.ExceptionServices;
using ZalvoVel.Threading;
using System.Windows.Input;
using Galsavan.Care;
using System.ServiceProcess;
using static Galsavan.Singletons;

namespace Galsavan
{
    /// <summary>
    /// Other code reaches this view model through Singletons.ViewModels.MainWindow, and several
    /// methods here use that singleton instead of this. The Raise methods, together with
    /// ShowDialog, ShowPopup and PrintPdf, are the public entry points for window-level events and
    /// calls.
    /// </summary>
    public sealed class MainWindowViewModel : ViewModelBase
    {
        #region Views

        /// <summary>
        /// Read from the singleton on every access rather than stored, so it only works once the
        /// window has been registered there. The background update thread waits until it can be
        /// read before it dispatches anything.
        /// </summary>
        public MainWindow View { get { return Singletons.Views.MainWindow; } }

        #endregion

        #region Commands

        public Command ActivateCommand
        {
            // Each command property passes RegisterCommand an expression that names the property
            // and a factory that wraps the matching _Execute handler. The base class decides how
            // often the factory runs.
            get { return RegisterCommand(() => ActivateCommand, () => new Command(ActivateCommand_Execute)); }
        }

        public Command ShutdownCommand
        {
            get { return RegisterCommand(() => ShutdownCommand, () => new Command(ShutdownCommand_Execute)); }
        }

        public Command<bool> RestartCommand
        {
            get { return RegisterCommand(() => RestartCommand, () => new Command<bool>(RestartCommand_Execute)); }
        }

        public Command<string> SettingsCommand
        {
            get { return RegisterCommand(() => SettingsCommand, () => new Command<string>(SettingsCommand_Execute)); }
        }

        public Command<string> UserCommand
        {
            get { return RegisterCommand(() => UserCommand, () => new Command<string>(UserCommand_Execute)); }
        }

        public Command<string> NotificationCommand
        {
            get { return RegisterCommand(() => NotificationCommand, () => new Command<string>(NotificationCommand_Execute)); }
        }

        public Command SearchCommand
        {
            // This is the only command here with a can-execute check. It is disabled while
            // HasModalDialogs reports an open popup or dialog.
            get { return RegisterCommand(() => SearchCommand, () => new Command(SearchCommand_Execute, () => !HasModalDialogs)); }
        }

        public Command<string> TaskbarCommand
        {
            get { return RegisterCommand(() => TaskbarCommand, () => new Command<string>(TaskbarCommand_Execute)); }
        }

        public Command<string> DebugCommand
        {
            get { return RegisterCommand(() => DebugCommand, () => new Command<string>(DebugCommand_Execute)); }
        }

        public Command<string> PatientCommand
        {
            get { return RegisterCommand(() => PatientCommand, () => new Command<string>(PatientCommand_Execute)); }
        }

        public Command ShowBundleCommand
        {
            get { return RegisterCommand(() => ShowBundleCommand, () => new Command(ShowBundleCommand_Execute)); }
        }

        public Command<GalsavanBundleGalsavanPvs> ShowSentStu3BundleCommand
        {
            // Stu3 and R4 bundles get separate commands because their parameter types differ. Both
            // handlers close the primary-system menu and show the bundle as serialized plain text.
            get { return RegisterCommand(() => ShowSentStu3BundleCommand, () => new Command<GalsavanBundleGalsavanPvs>(ShowSentStu3BundleCommand_Execute)); }
        }

        public Command<ValbeRia.Fhir.Entities.R4.GalsavanBundleGalsavanPvs> ShowSentR4BundleCommand
        {
            get { return RegisterCommand(() => ShowSentR4BundleCommand, () => new Command<ValbeRia.Fhir.Entities.R4.GalsavanBundleGalsavanPvs>(ShowSentR4BundleCommand_Execute)); }
        }

        #endregion

        #region Properties

        private MenuModel _Menu;

        public MenuModel Menu
        {
            get { return _Menu; }
            set { Set(ref _Menu, value); }
        }

        /// <summary>
        /// Assigned once in the constructor, where its two change events are subscribed. If a new
        /// model were assigned later through this setter, those subscriptions would stay on the old
        /// instance.
        /// </summary>
        private LoginModel _Login;

        public LoginModel Login
        {
            get { return _Login; }
            set { Set(ref _Login, value); }
        }
        
        private UpdateModel _Update;

        public UpdateModel Update
        {
            get { return _Update; }
            set { Set(ref _Update, value); }
        }

        private NotificationModel _Notifications;

        public NotificationModel Notifications
        {
            get { return _Notifications; }
            set { Set(ref _Notifications, value); }
        }

        private MaintenanceModel _Maintenance;

        public MaintenanceModel Maintenance
        {
            get { return _Maintenance; }
            set { Set(ref _Maintenance, value); }
        }

        private StatusBarModel _StatusBar;

        public StatusBarModel StatusBar
        {
            get { return _StatusBar; }
            set { Set(ref _StatusBar, value); }
        }

        private PatientModel _PatientModel;

        public PatientModel PatientModel
        {
            get { return _PatientModel; }
            set { Set(ref _PatientModel, value); }
        }

        private PrescriptionModel _PrescriptionModel;

        public PrescriptionModel PrescriptionModel
        {
            get { return _PrescriptionModel; }
            set { Set(ref _PrescriptionModel, value); }
        }

        private AdModel _AdModel;

        public AdModel AdModel
        {
            get { return _AdModel; }
            set { Set(ref _AdModel, value); }
        }

        private bool _IsScanningBarcode;

        public bool IsScanningBarcode
        {
            get { return _IsScanningBarcode; }
            set { Set(ref _IsScanningBarcode, value); }
        }

        /// <summary>
        /// Identification name of the medication plan whose pages are being scanned. It is set by
        /// page 1 in ProcessScannerInput and cleared after the last page, so null means no
        /// multi-page scan is in progress.
        /// </summary>
        private string _LastBarcodeIdentifier;

        public string LastBarcodeIdentifier
        {
            get { return _LastBarcodeIdentifier; }
            set { Set(ref _LastBarcodeIdentifier, value); }
        }

        /// <summary>
        /// Number of the last page accepted for the current scan. It is 0 after a completed plan,
        /// and the next expected page is this value plus one.
        /// </summary>
        private int _LastBarcodePage;

        public int LastBarcodePage
        {
            get { return _LastBarcodePage; }
            set { Set(ref _LastBarcodePage, value); }
        }

        /// <summary>
        /// True once the user has answered the different-patient question for the current plan, so
        /// later pages reuse that answer. Page 1 sets it back to false.
        /// </summary>
        private bool _BarcodeDifferentPatientDialogShown;

        public bool BarcodeDifferentPatientDialogShown
        {
            get { return _BarcodeDifferentPatientDialogShown; }
            set { Set(ref _BarcodeDifferentPatientDialogShown, value); }
        }

        /// <summary>
        /// data4care -> BackgroundUpdateThread -> UpdateServiceClient
        /// </summary>
        private UpdateServiceClient _UpdateServiceClient = null;

        /// <summary>
        /// Kept in step by RaiseActivated and RaiseDeactivated, which set it before they raise
        /// their events.
        /// </summary>
        public bool IsActive { get; private set; }

        public bool HasModalDialogs
        {
            get
            {
                // Any open popup or dialog counts as modal, which disables SearchCommand.
                if (View.PopupPresenter?.CurrentItem != null)
                    return true;
                if (View.DialogPresenter?.Dialog != null)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the application data4care is currently running.
        /// </summary>
        /// <value>
        /// <c>true</c> if the application data4care is currently running; otherwise, <c>false</c>.
        /// </value>
        public bool IsData4Care
        {
            get { return App.IsData4Care; }
        }

        /// <summary>
        /// Gets a value indicating whether the application data4doc is currently running.
        /// </summary>
        /// <value>
        /// <c>true</c> if the application data4doc is currently running; otherwise, <c>false</c>.
        /// </value>
        public bool IsData4Doc
        {
            get { return App.IsData4Doc; }
        }

        /// <summary>
        /// Starts from Config.App.IsDigaMode in the constructor. RefreshDigaMode recomputes it at
        /// login and logout, when the user's licence state is known.
        /// </summary>
        private bool _IsDigaMode;

        public bool IsDigaMode
        {
            get { return _IsDigaMode; }
            set { Set(ref _IsDigaMode, value); }
        }

        /// <summary>
        /// Copied from the configuration once, in the constructor. Nothing else in this class
        /// writes it.
        /// </summary>
        private bool _UseElectronicPrescriptionStandAlone;
        public bool UseElectronicPrescriptionStandAlone
        {
            get { return _UseElectronicPrescriptionStandAlone; }
            set { Set(ref _UseElectronicPrescriptionStandAlone, value); }
        }


        #endregion

        #region Events

        /// <summary>
        /// The four window events are raised by the matching Raise methods, always with View as the
        /// sender.
        /// </summary>
        public event EventHandler Activated;

        public event EventHandler Deactivated;

        public event EventHandler SizeChanged;

        public event EventHandler LocationChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Runs in a fixed order: the optional debug window, session subscriptions, connection
        /// tests, optional migration, then the sub-models with their handlers. Last comes the
        /// database-status branch, which either starts the timers and update threads or exits the
        /// process.
        /// </summary>
        public MainWindowViewModel()
        {
            // The REST debug window opens before any connection is tested, so it is already
            // visible for the calls made further down.
            if (App.IsRestDebugEnabledOnStartup)
            {
                Singletons.Views.RestClientDebugWindow = new RestClientDebugWindow();
                Singletons.Views.RestClientDebugWindow.Show();
            }
            
            // Events
            App.SingleInstanceMessageReceived += App_SingleInstanceMessageReceived;
            // The session handlers are subscribed before the connection test and before the
            // sub-models exist. The handlers use Login, Maintenance and the other models, which
            // are only assigned further down.
            Session.Current.OnLogin += Session_OnLogin;
            Session.Current.OnLogout += Session_OnLogout;
            Session.Current.SelectedBusinessUnitChanged += Session_SelectedBusinessUnitChanged;

            // Connection test
            Session.Current.DatabaseStatus = Session.UserManagementClient.TestConnection();
            // The data-service result is stored on the session for other code. This constructor
            // branches only on the database status.
            Session.Current.DataServiceAvailability = Session.DataServiceClient.TestConnection();
            Log.Write(LogEntrySeverity.Information, LogEntrySource.UserManagementClient, LogEntryType.Options, $"Current database status: {Session.Current.DatabaseStatus}.");

            // Start data migration
            if (Session.Current.DatabaseStatus == SqlConnectionTestResult.Success)
            {
                // The migration state is logged before DataMigration.Migrate runs and is read
                // again inside ProcessMigrationState. That second read decides whether the MSSQL
                // service is stopped.
                Log.Write(LogEntrySeverity.Information, LogEntrySource.UserManagementClient, LogEntryType.Options, $"Status migration state: {Session.UserManagementClient.CheckMigration()}.");
                // The MSSQL connection is passed first and the PostgreSQL connection second; only
                // the PostgreSQL one carries a port. The result is only logged, and nothing below
                // branches on it.
                var migrationResult = DataMigration.Migrate(
                    new SqlConnectionString(ConnectionEnvironment.Mssql.Host, ConnectionEnvironment.Mssql.Username, ConnectionEnvironment.Mssql.Password, ConnectionEnvironment.Mssql.Database),
                    new SqlConnectionString(ConnectionEnvironment.Pgsql.Host, ConnectionEnvironment.Pgsql.Username, ConnectionEnvironment.Pgsql.Password, ConnectionEnvironment.Pgsql.Database, ConnectionEnvironment.Pgsql.Port));
                Log.Write(LogEntrySeverity.Information, LogEntrySource.UserManagementClient, LogEntryType.Options, $"Status data migration result: {migrationResult}.");

                ProcessMigrationState();

                // A local function, so it can be called before its declaration. It acts only on a
                // local Pro installation whose migration state reads MigrationCompleted. In any
                // other case it does nothing.
                void ProcessMigrationState()
                {
                    // auto shutdown mssql service if migration state is completed
                    if (Config.Database.IsProLocal && Session.UserManagementClient.CheckMigration() == MigrationState.MigrationCompleted)
                    {
                        try
                        {
                            Log.Write(LogEntrySeverity.Information, LogEntrySource.UserManagementClient, LogEntryType.Options, "Database migration is complete. 'MSSQL$SQLEXPD4D14' service will now be stopped.");

                            // Runs hidden with the runas verb, so the stop is requested with
                            // administrator rights.
                            var info = new ProcessStartInfo("cmd.exe", "/c \"net stop MSSQL$SQLEXPD4D14\"")
                            {
                                WindowStyle = ProcessWindowStyle.Hidden,
                                CreateNoWindow = true,
                                UseShellExecute = true,
                                Verb = "runas",
                            };
                            // If starting the elevated process throws, for example because
                            // elevation is refused, the catch below logs it. The start-mode change
                            // and the completion mark are then both skipped.
                            Process p = Process.Start(info);
                            // WaitForExit blocks the constructor until the stop command has
                            // finished. Because of this, the start-type change and the mark below
                            // happen only after the stop attempt.
                            p.WaitForExit();

                            // After the stop, the service start type is set to manual so that it
                            // does not come back at boot.
                            ChangeMsSqlServiceStartMode();

                            // Marked only after the stop and the start-type change have run. Any
                            // exception skips this mark.
                            Session.UserManagementClient.MarkMigrationCompleteAndServiceStopped();

                            // ExitCode can be read here because WaitForExit has already returned.
                            // The mark above does not depend on this exit code.
                            Log.Write(LogEntrySeverity.Information, LogEntrySource.UserManagementClient, LogEntryType.Options, $"'MSSQL$SQLEXPD4D14' service stopped with exit code: {p.ExitCode}.");
                        }
                        catch (Exception e)
                        {
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.UserManagementClient, LogEntryType.Options, "Exception caught while stopping 'MSSQL$SQLEXPD4D14' service.");
                            Log.Exception(LogEntrySeverity.Error, LogEntrySource.UserManagementClient, e);
                        }
                    }
                }

                // Sets the service's Start value in HKLM to the DWORD of ServiceStartMode.Manual,
                // which is 3. A missing key means nothing is changed. Any exception, such as
                // missing write rights to HKLM, is swallowed without a log entry.
                void ChangeMsSqlServiceStartMode()
                {
                    try
                    {
                        RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$SQLEXPD4D14", true);
                        if (registryKey != null)
                        {
                            registryKey.SetValue("Start", (int)ServiceStartMode.Manual, RegistryValueKind.DWord);

                            registryKey.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Both flags are read from the configuration before the models are built.
            // UpdatePatient and RefreshDigaMode read Config.App directly rather than these copies.
            IsDigaMode = Config.App.IsDigaMode;
            UseElectronicPrescriptionStandAlone = Config.App.UseElectronicPrescriptionStandAlone;

            // Models
            Menu = new MenuModel();
            // Each model gets its handlers right after creation. PatientModel is created before
            // PrescriptionModel, so UpdatePatient's null check on PrescriptionModel ignores any
            // patient change raised in between.
            Login = new LoginModel();
            // Both the business-unit and the LANR change feed UpdatePatient, because these values
            // go into the prescription patient and the plan author.
            Login.SelectedBusinessUnitChanged += Login_SelectedBusinessUnitChanged;
            Login.EffectiveLanrChanged += Login_EffectiveLanrChanged;
            Update = new UpdateModel();
            Notifications = new NotificationModel();
            // A shown notification opens the notification menu through Notifications_Shown.
            Notifications.Shown += Notifications_Shown;
            Maintenance = new MaintenanceModel();
            StatusBar = new StatusBarModel();
            PatientModel = new PatientModel();
            PatientModel.PatientChanged += PatientModel_PatientChanged;
            PatientModel.SelectedInsuranceCompanyGroupChanged += PatientModel_SelectedInsuranceCompanyGroupChanged;
            // From here on UpdatePatient no longer returns early. Until now its PrescriptionModel
            // check made it a no-op.
            PrescriptionModel = new PrescriptionModel();
            AdModel = new AdModel();

            // The success path returns after its setup. Only the two failure statuses below end
            // the process, and any other status continues without timers.
            if (Session.Current.DatabaseStatus == SqlConnectionTestResult.Success)
            {
                // Check if database is empty
                Session.Current.IsDatabaseEmpty = Session.UserManagementClient.IsDatabaseEmpty();

                // Setup logging
                try
                {
                    // Each logging flag is read in its own try block, so a failed read of one
                    // setting does not skip the others. A failure leaves that flag at its previous
                    // value.
                    Log.LogFhir = Config.Logging.Fhir;
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "FHIR logging is " + (Log.LogFhir ? "enabled" : "disabled"));
                }
                catch (Exception e)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "Failed to retrieve Config.Logging.Fhir.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Fhir, e);
                }
                try
                {
                    Log.LogEasyTI = Config.Logging.EasyTI;
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "easyTI logging is " + (Log.LogEasyTI ? "enabled" : "disabled"));
                }
                catch (Exception e)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "Failed to retrieve Config.Logging.EasyTI.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Fhir, e);
                }
                try
                {
                    Log.LogEasyTICards = Config.Logging.EasyTICards;
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "easyTI cards logging is " + (Log.LogEasyTICards ? "enabled" : "disabled"));
                }
                catch (Exception e)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "Failed to retrieve Config.Logging.EasyTI.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Fhir, e);
                }
                
                // Start session refresh
                ThreadFactory.StartDispatcherTimer(() =>
                {
                    // Runs on a dispatcher timer every 60 seconds. The try keeps any exception
                    // from Refresh inside the callback, where it is logged as a warning.
                    try
                    {
                        Session.Current.Refresh();
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while refreshing session.");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
                    }
                }, TimeSpan.FromSeconds(60), false, true);

                // Start maintenance window refresh
                ThreadFactory.StartDispatcherTimer(() =>
                {
                    // Every 600 seconds, that is every 10 minutes, the list of maintenance windows
                    // is reloaded. Errors are logged and the timer keeps its schedule.
                    try
                    {
                        Maintenance.RefreshMaintenanceWindows();
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while updating maintenance window list.");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
                    }
                }, TimeSpan.FromSeconds(600), true, true);

                // Start current maintenance window refresh
                ThreadFactory.StartDispatcherTimer(() =>
                {
                    // Once per second the current maintenance window is re-evaluated against the
                    // list loaded by the ten-minute timer.
                    try
                    {
                        Maintenance.RefreshCurrent();
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while updating current maintenance window.");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
                    }
                }, TimeSpan.FromSeconds(1), true, true);

                // Background update indicator + update-service auto updater
                InitializeBackgroundUpdate();

                // Create and query update-service
                InitializeUpdateServiceClient();
                return;
            }

            // Handling missing database configuration
            if (Session.Current.DatabaseStatus == SqlConnectionTestResult.ServerOrPortWrong)
            {
                // ServerOrPortWrong is read as a missing configuration file with no database
                // password. The message box blocks until it is confirmed, and then the process
                // ends with exit code 1.
                Log.Write(LogEntrySeverity.Core, LogEntrySource.UserManagementClient, LogEntryType.Options, "Configuration file 'config.ini' not found and default values has no database password. Application will now be closed.");

                MessageBox.Show("Es ist ein kritischer Fehler aufgetreten, die config.ini enthält kein Passwort für die Datenbank! Scheinbar wurde die config.ini gelöscht und kann nicht automatisch wiederhergestellt werden! Das Programm ist solange nicht nutzbar.\r\n\r\nUm Hilfe zu erhalten, wenden Sie sich bitte an den Dalverex GALRAVIO Support unter support@helpdesk.example\r\noder telefonisch unter 0800 - 00 00 000 (kostenfrei).", "Konfiguration nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Error);

                // Environment.Exit follows Shutdown so the process ends at once, even from inside
                // the constructor.
                System.Windows.Application.Current?.Shutdown(1);
                Environment.Exit(1);
                return;
            }

            // Handling database not reachable
            if (Session.Current.DatabaseStatus == SqlConnectionTestResult.ServerNotAvailable)
            {
                // An unreachable server also ends the process with exit code 1, but the message
                // comes first and the log entry afterwards. Any status other than the three
                // handled ones falls through and returns with no timers started.
                MessageBox.Show($"Eine Verbindung zum Datenbankserver konnte nicht hergestellt werden, {App.ProductName} wird nun beendet. Bitte versuchen Sie es erneut oder ändern Sie Ihre Datenbankeinstellungen.", "Datenbankserver nicht erreichbar", MessageBoxButton.OK, MessageBoxImage.Error);

                Log.Write(LogEntrySeverity.Error, LogEntrySource.Default, LogEntryType.Options, "Application exited. ExitCode: 1");
                System.Windows.Application.Current?.Shutdown(1);
                Environment.Exit(1);
                return;
            }
        }

        /// <summary>
        /// Handles a string that App forwards from another start of the program. The whole switch
        /// runs through View.Dispatch, so the models are only touched on the UI thread.
        /// </summary>
        private void App_SingleInstanceMessageReceived(object sender, string e)
        {
            // Single-instance messages have the form "name:data". The name is matched without
            // regard to case.
            string message = e.SubstringUntil(":");
            string data = e.SubstringFrom(":");

            View.Dispatch(() =>
            {
                switch (message.ToLower())
                {
                    case "erpdata":
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, $"SingleInstance received message '{message}' ");
                        // Data that arrives before the main window is loaded is logged and
                        // dropped.
                        if (App.IsMainWindowLoaded)
                        {
                            // The ERP data is applied first. The window is then brought to the
                            // front, unless the configuration asks to keep it in the background
                            // during a transfer.
                            PatientModel.SetErpData(data);
                            Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, $"Execute SetErpdata function with data {data} ");
                            if (!Config.App.KeepWindowInBackgroundOnPVSDataTransfer)
                            {
                                WindowHelper.EnsureWindowOnTop(View);
                            }
                        }
                        break;


                    case "bundleid":

                        // extract url, login and password from data string, cut off from data and clean after && cut login and password from string
                        string url = null;
                        string login = null;
                        string password = null;

                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, $"SingleInstance received message '{message}' ");

                        // The bundleid data has the form "id;key=value;...". Keys are matched
                        // without regard to case, and entries without "=" are skipped. For
                        // example, "abc;url=x;login=u;password=p;nv=1" yields id "abc", a custom
                        // server with credentials, and no validation.
                        if (data.Contains(";"))
                        {
                            // read custom fhir server data
                            data.SubstringFrom(";")
                                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Where(parameter => parameter.Contains("="))
                                .Select(parameter => new
                                {
                                    Key = parameter.SubstringUntil("=").ToLower(),
                                    Value = parameter.SubstringFrom("="),
                                })
                                .ForEach(parameter =>
                                {
                                    if (parameter.Key == "url")
                                        url = parameter.Value;
                                    else if (parameter.Key == "login")
                                        login = parameter.Value;
                                    else if (parameter.Key == "password")
                                        password = parameter.Value;
                                    else if (parameter.Key == "nv" && parameter.Value == "1")
                                        App.BundleNoValidation = true;
                                });

                            // cut off from message
                            data = data.SubstringUntil(";");
                        }

                        // Parsing above runs even when the window is not loaded yet. An nv=1 can
                        // therefore set the validation flag while the bundle itself is dropped.
                        if (App.IsMainWindowLoaded)
                        {
                            // The password is masked in the log text.
                            var parameterString =
                                (!url.IsNullOrEmpty() ? $" and url {url}" : "")
                                + (!login.IsNullOrEmpty() ? $" and login {login}" : "")
                                + (!password.IsNullOrEmpty() ? $" and password xxx" : "");
                            // Authentication is requested whenever a login key was supplied, even
                            // an empty one.
                            PatientModel.SetBundle(data, new FhirConnectionData(url, login != null, login, password));
                            Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, $"Execute SetBundle function with data {data} {parameterString} ");
                            if (!Config.App.KeepWindowInBackgroundOnPVSDataTransfer)
                            {
                                WindowHelper.EnsureWindowOnTop(View);
                            }
                        }
                        break;

                    case "installpro":

                        // extract path and proVersion from data string
                        string path = null;
                        string proVersion = null;

                        // installpro needs at least one ';' in its data. Without a proversion
                        // value, or before the window is loaded, nothing is installed. A path that
                        // does not exist is passed on as null.
                        if (!data.IsNullOrEmpty() && data.Contains(";"))
                        {
                            // Unlike bundleid, the whole data string is split here, so the first
                            // segment is also read as a key=value pair. For example,
                            // "path=a;proversion=b" yields path "a" and proVersion "b".
                            data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Where(parameter => parameter.Contains("="))
                                .Select(parameter => new
                                {
                                    Key = parameter.SubstringUntil("=").ToLower(),
                                    Value = parameter.SubstringFrom("="),
                                })
                                .ForEach(parameter =>
                                {
                                    if (parameter.Key == "path")
                                        path = parameter.Value;
                                    else if (parameter.Key == "proversion")
                                        proVersion = parameter.Value;
                                });

                            if (proVersion.IsNullOrEmpty() ||
                                !App.IsMainWindowLoaded)
                                break;

                            // File.Exists returns false for null, so a missing path key also ends
                            // up as null for InstallPro.
                            View.InstallPro(proVersion, File.Exists(path) ? path : null);
                            break;
                        }
                        // Reached when the data is empty or has no ';', in which case nothing is
                        // installed and nothing is logged.
                        break;

                    // An unknown name, including an empty one from a message without a name part,
                    // is only logged as an error.
                    default:
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, $"SingleInstance message '{message}' unknown.");
                        break;
                }
            });
        }

        /// <summary>
        /// Also called directly when the user-settings and user-admin popups close, to rebuild
        /// login-dependent state after changes. The bundle data is applied after UpdatePatient, and
        /// the DiGA mode is recomputed from the new user's licence.
        /// </summary>
        private void Session_OnLogin(object sender, EventArgs e)
        {
            Login.Initialize();
            UpdatePatient();
            PatientModel.UpdateDataFromBundle();
            RefreshDigaMode();

            Singletons.ViewModels.MainWindowContent.RefreshSearchOptions();

            Singletons.ViewModels.MainWindow.StatusBar.RefreshEmergency();
        }

        /// <summary>
        /// Mirrors the login handler without the bundle step. Clearing Login before UpdatePatient
        /// lets the plan author and the LANR fall back to what no user provides.
        /// </summary>
        private void Session_OnLogout(object sender, EventArgs e)
        {
            Login.Clear();
            Maintenance.SessionLogout();
            UpdatePatient();
            RefreshDigaMode();

            Singletons.ViewModels.MainWindowContent.RefreshSearchOptions();

            Singletons.ViewModels.MainWindow.StatusBar.RefreshEmergency();
        }

        /// <summary>
        /// The session and the login model each raise their own business-unit change. Both are
        /// handled, because either can change the BSNR used in UpdatePatient.
        /// </summary>
        private void Session_SelectedBusinessUnitChanged(object sender, EventArgs e)
        {
            UpdatePatient();
        }

        private void Login_SelectedBusinessUnitChanged(object sender, EventArgs e)
        {
            UpdatePatient();
        }

        private void Login_EffectiveLanrChanged(object sender, EventArgs e)
        {
            UpdatePatient();
        }

        private void Notifications_Shown(object sender, EventArgs e)
        {
            Menu.IsMenuNotificationsOpen = true;
        }

        private void PatientModel_PatientChanged(object sender, EventArgs e)
        {
            UpdatePatient();
        }

        /// <summary>
        /// The insurance menu is closed before the prescription patient is rebuilt with the new
        /// group.
        /// </summary>
        private void PatientModel_SelectedInsuranceCompanyGroupChanged(object sender, EventArgs e)
        {
            Menu.IsMenuInsuranceCompanyOpen = false;
            UpdatePatient();
        }

        private void ActivateCommand_Execute()
        {
            View.ActivateWindow();
        }

        private void ShutdownCommand_Execute()
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Starts a new instance with "-restart" and shuts this one down only when that start
        /// succeeded. Any exception, such as refused elevation, is swallowed inside the try before
        /// Shutdown runs, so the current instance keeps running.
        /// </summary>
        private void RestartCommand_Execute(bool parameter)
        {
            string path = Path.Combine(Storage.ApplicationRootDirectory(), $"{App.ProductName}.exe");
            try
            {
                // A true parameter restarts with the runas verb, which asks for administrator
                // rights.
                if (parameter)
                {
                    //adminrights are needed
                    var info = new ProcessStartInfo(path, "-restart")
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    Process.Start(info);
                }
                else
                {
                    // An elevated process restarts the app at medium integrity, so the new
                    // instance does not inherit the elevation.
                    if (ApplicationBase.Process.IsElevated)
                    {
                        // The whole command line is one string here, so the path is quoted to
                        // survive spaces in the install directory.
                        ZalvoVel.IO.ProcessEx.StartWithIntegrity("\"" + path + "\" -restart", ProcessIntegrityLevel.MediumIntegrity);
                    }
                    else
                    {
                        Process.Start(path, "-restart");
                    }
                }

                System.Windows.Application.Current.Shutdown();
            }
            catch { }
        }

        /// <summary>
        /// Dispatches menu entries by name. Most open a popup, some first check login or
        /// installation type, and an unknown name throws ArgumentException.
        /// </summary>
        private void SettingsCommand_Execute(string parameter)
        {
            switch (parameter)
            {
                case "SettingsApplication":
                    new PopupSettingsApplication().Show();
                    break;

                case "SettingsDevices":
                    new PopupSettingsDevices().Show();
                    break;
                
                case "AdminUsers":
                    // The Closed handler receives the popup as sender and passes it on to
                    // Session_OnLogin, which ignores both arguments.
                    var popupSettingsAdminUsers = new PopupSettingsAdminUsers();
                    popupSettingsAdminUsers.Closed += (sender, e) =>
                    {
                        // After the user admin popup closes, login-dependent state is rebuilt, but
                        // only for an unelevated, non-emergency session with a user signed in.
                        if (!ApplicationBase.Process.IsElevated && !Config.App.IsEmergency && Session.Current.User != null)
                        {
                            Session_OnLogin(sender, e);
                        }
                    };
                    popupSettingsAdminUsers.Show();
                    break;

                case "AdminMaintenanceWindows":
                    new PopupSettingsAdminMaintenanceWindows().Show();
                    break;
                
                case "AdminSessionManagement":
                    new PopupCareSessionManagement().Show();
                    break;

                case "AdminWorkstationManagement":
                    // Workstation management needs a signed-in user. Otherwise only an information
                    // dialog appears.
                    if (Session.Current.User != null)
                    {
                        new PopupCareWorkstationManagement().Show();
                    }
                    else
                    {
                        Dialog.Information("Workstations", "Bitte melden Sie sich auf dem Server mit einem data4care-Konto an, um Ihre Workstations zu verwalten.");
                    }
                    break;                

                case "AdminFhir":
                    new PopupSettingsAdminFhir().Show();
                    break;

                case "AdminTi":
                    // TI settings can only be edited on the local Pro installation; other
                    // installations get an information dialog.
                    if (Config.Database.IsProLocal)
                    {
                        new PopupSettingsAdminTi().Show();
                    }
                    else
                    {
                        Dialog.Information("TI", $"Die Daten können nur an der Hauptversion (Server) von {App.ProductName} eingegeben werden.");
                    }
                    break;

                case "OrderEasyTi":
                    // Ordering needs a logged-in user whose account has IsDalverex set. A staff
                    // account and a signed-out state get separate warnings.
                    if (Session.Current.IsLoggedIn)
                    {
                        if (Session.Current.User.IsDalverex)
                        {
                            new PopupOrderEasyTi().Show();
                        }
                        else
                        {
                            Dialog.Warning("easyTI Bestellung", "Sie sind als Mitarbeiter angemeldet. Bitte melden Sie sich als Arzt an, um die Einrichtung von easyTI zu erwerben.");
                        }
                    }
                    else
                    {
                        Dialog.Warning("easyTI Bestellung", "Bitte melden Sie sich an, um die Einrichtung von easyTI zu erwerben.");
                    }
                    break;

                case "AdminHaevg":
                    if (Config.Database.IsProLocal)
                    {
                        new PopupSettingsAdminHaevg().Show();
                    }
                    else
                    {
                        Dialog.Information("HZV", $"Die Daten können nur an der Hauptversion (Server) von {App.ProductName} eingegeben werden.");
                    }
                    break;

                case "AdminStamp":
                    new PopupSettingsStamp().Show();
                    break;

                case "AdminUpdate":
                    // The version lookup is passed to Async.Create with the view's busy indicator,
                    // and the dialog logic is the continuation given to Run. In emergency mode the
                    // lookup is skipped and all three versions are null.
                    Async.Create(() =>
                    {
                        if (!Config.App.IsEmergency)
                        {
                            GetUpdateInformation(out var galsavanVersion, out var proVersion, out var updateServiceVersion);
                            return new { Galsavan = galsavanVersion, Pro = proVersion, UpdateService = updateServiceVersion };
                        }
                        else
                        {
                            // The casts give this anonymous object the same property types as the
                            // other branch. Without them the two returns would not form one
                            // anonymous type.
                            return new { Galsavan = (Version)null, Pro = (string)null, UpdateService = (Version)null };
                        }
                    }).BusyIndicator(View.BusyIndicator)
                        .Run(version =>
                        {
                            // In emergency mode, the dialog is shown even when no update is
                            // available, so that updates can be installed manually.
                            if (version.Galsavan != null || version.Pro != null || version.UpdateService != null || Config.App.IsEmergency)
                            {
                                string msg;
                                // The checks go from most to least specific: all three, then
                                // pairs, then single updates. For example, with no app update but
                                // with a Pro update and an update-service update, the pair message
                                // without the version number is chosen.
                                if (version.Galsavan != null && version.Pro != null && version.UpdateService != null)
                                {
                                    msg = $"{App.ProductName} {version.Galsavan.ToString(3)}, ein Update für den Update-Service und ein Datenupdate stehen zur Verfügung.";
                                }
                                else if (version.Galsavan != null && version.Pro != null)
                                {
                                    msg = $"{App.ProductName} {version.Galsavan.ToString(3)} und ein Datenupdate stehen zur Verfügung.";
                                }
                                else if (version.Galsavan != null && version.UpdateService != null)
                                {
                                    msg = $"{App.ProductName} {version.Galsavan.ToString(3)} und ein Update für den Update-Service stehen zur Verfügung.";
                                }
                                else if (version.Pro != null && version.UpdateService != null)
                                {
                                    msg = $"Ein Datenupdate und ein Update für den Update-Service stehen zur Verfügung.";
                                }
                                else if (version.Galsavan != null)
                                {
                                    msg = $"{App.ProductName} {version.Galsavan.ToString(3)} steht zur Verfügung.";
                                }
                                else if (version.Pro != null)
                                {
                                    msg = $"Ein Datenupdate steht zur Verfügung.";
                                }
                                else if (version.UpdateService != null)
                                {
                                    msg = $"Ein Update für den Update-Service steht zur Verfügung.";
                                }
                                else if (Config.App.IsEmergency)
                                {
                                    msg = "Updates können manuell installiert werden.";
                                }
                                else
                                    throw new NotSupportedException();

                                switch (Dialog.InstallUpdateConfirmation(msg))
                                {
                                    case InstallationMethod.Automatic:
                                        // Called here with true. The background update thread
                                        // calls it with false.
                                        NotificationUpdate.Show(version.Galsavan, version.Pro, version.UpdateService, true);
                                        break;

                                    case InstallationMethod.Manuel:
                                        // A manual update is possible only on the local Pro
                                        // installation, and only when the application root is not
                                        // a UNC path.
                                        if (!Config.Database.IsProLocal || Storage.Paths.IsApplicationRootUncPath())
                                        {
                                            Dialog.Warning("Update nicht möglich", $"{App.ProductName} ist auf einem anderen Computer installiert. Bitte melden Sie sich auf diesem Computer an, um das Update zu installieren.");
                                            // This return leaves only the Run continuation; the
                                            // command has already returned.
                                            return;
                                        }

                                        // When elevation is not granted, the manual update popup
                                        // is not shown.
                                        if (!UpdateInstallation.RequestElevationMode(false))
                                        {
                                            return;
                                        }

                                        new PopupManuelSoftwareUpdate(version.Galsavan, version.Pro, version.UpdateService).Show();
                                        break;

                                    case InstallationMethod.Abort:
                                        break;
                                }
                            }
                            else
                            {
                                Dialog.Information("Software Update", "Es gibt aktuell keine neuere Version.");
                            }
                        });
                    break;

                case "Activation":
                    // For a logged-in user the checks run in order: palliative, emergency and
                    // Valdaza modes end with a message, and a staff account gets a warning. After
                    // that the licence order state decides between blocking, cancelling, managing
                    // or buying.
                    if (Session.Current.IsLoggedIn)
                    {
                        if (Config.App.IsPalliative)
                        {
                            Dialog.Information("Lizenzierung", "Die Lizenz ist bereits in palliDOC enthalten.");
                            return;
                        }

                        if (Config.App.IsEmergency)
                        {
                            Dialog.Information("Lizenzierung", "Die Lizenz ist bereits im Notfallpraxen Modus enthalten.");
                            return;
                        }

                        if (Config.App.IsValdaza)
                        {
                            Dialog.Information("Lizenzierung", "Die Lizenz ist bereits im ValdaZa Modus enthalten.");
                            return;
                        }

                        if (!Session.Current.User.IsDalverex)
                        {
                            Dialog.Warning("Lizenzierung", "Sie sind als Mitarbeiter angemeldet. Bitte melden Sie sich als Arzt an, um eine Lizenz zu erwerben oder zu verwalten.");
                            return;
                        }

                        // Users without a UiConfig never count as having an order. For them
                        // LicenseComplete == false compares null with false, which gives false.
                        var users = Session.UserManagementClient.GetUsers();
                        // While another doctor's licence order is still unconfirmed, no further
                        // order is possible. The current user's own open order leads to the
                        // cancellation offer, unless a cancellation date is already set.
                        bool otherUserHasOrder = users.Any(u => u.DalverexGuid != null && u.DalverexGuid != Session.Current.User.DalverexGuid && (u.UiConfig?.LicenseWasOrdered ?? false) && u.UiConfig?.LicenseComplete == false);
                        bool currentUserHasOrder = users.Any(u => u.DalverexGuid == Session.Current.User.DalverexGuid && (u.UiConfig?.LicenseWasOrdered ?? false) && u.UiConfig?.LicenseComplete == false);

                        if (otherUserHasOrder)
                        {
                            Dialog.Information("Lizenzierung", "Eine weitere Lizenz kann erst nach Bestätigung der Hauptlizenz bestellt werden. Wir bitten um Ihr Verständnis.");
                        }
                        else if (currentUserHasOrder && Config.ViewState.CurrentUiConfig.License?.CancellationDate == null)
                        {
                            // Only when Dialog.LicenseUnderReview returns true is the cancellation
                            // mail built and sent; otherwise nothing changes.
                            if (Dialog.LicenseUnderReview())
                            {
                                // A copy of the stored licence is edited, so the current UiConfig
                                // is not modified until it is replaced below.
                                var currentLicense = new UserLicense(Config.ViewState.CurrentUiConfig.License);
                                var currentTimeStamp = DateTime.Now;
                                var currentLicenseName = DalverexLicenseNames.GetLicenseName(currentLicense, true, false);

                                // The display name falls back in this order: practice name, then
                                // group practice name, then first and last name, then an empty
                                // string.
                                var orderInformation = CancelOrderMailTemplate.GenerateMailTemplate(
                                    currentLicense.PracticeName.IsNullOrEmpty() ? currentLicense.GroupPracticeName.IsNullOrEmpty() ? currentLicense.LastName.IsNullOrEmpty() ? string.Empty : $"{currentLicense.FirstName} {currentLicense.LastName}" : currentLicense.GroupPracticeName : currentLicense.PracticeName,
                                    currentLicense.Street,
                                    currentLicense.ZipCode,
                                    currentLicense.City,
                                    currentLicense.Email,
                                    currentLicense.BillingEmail,
                                    currentLicense.Phone,
                                    currentTimeStamp,
                                    Session.Current.User.DalverexGuid,
                                    string.Join(", ", currentLicenseName) ?? "");

                                // Confirmed licences are ended and the local modules cleared only
                                // when sending the mail succeeded. On failure only an error
                                // message is shown.
                                var success = OrderServerClient.MailTemplate("data4doc: Stornierung der Bestellung", orderInformation);

                                if (success)
                                {
                                    // terminate confirmed licenses
                                    var confirmedLicenses = Session.DalverexClient.GetUserLicenses(Session.Current.User.DalverexGuid);

                                    // Confirmed licences are ended at the same timestamp that goes
                                    // into the cancellation mail.
                                    foreach (var confirmedLicense in confirmedLicenses ?? Enumerable.Empty<DalverexLicense>())
                                    {
                                        confirmedLicense.ExpiryDate = currentTimeStamp;

                                        Session.DalverexClient.UpdateUserLicense(Session.Current.User.DalverexGuid, confirmedLicense);
                                    }

                                    // All eight modules are switched off in the copy before it is
                                    // stored.
                                    currentLicense.ModuleBase = false;
                                    currentLicense.ModuleDentist = false;
                                    currentLicense.ModuleAdditionalDoctor = false;
                                    currentLicense.ModuleDentistGroup = false;
                                    currentLicense.ModulePsychotherapist = false;
                                    currentLicense.ModulePsychotherapistGroup = false;
                                    currentLicense.ModuleAdFree = false;
                                    currentLicense.ModuleHzv = false;
                                    // As elsewhere in this class, the UiConfig is never edited in
                                    // place. A copy with the changed fields replaces
                                    // Config.ViewState.CurrentUiConfig. Here every module expiry
                                    // is cleared and both order flags are reset.
                                    Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig)
                                    {
                                        License = new UserLicense(currentLicense) { ModuleBaseExpiry = null, ModuleAdditionalDoctorExpiry = null, ModuleDentistExpiry = null, ModuleDentistGroupExpiry = null, ModulePsychotherapistExpiry = null, ModulePsychotherapistGroupExpiry  = null, ModuleHzvExpiry = null, ModuleAdFreeExpiry = null },
                                        LicenseWasOrdered = false,
                                        LicenseComplete = false,
                                    };
                                    
                                    Dialog.Information("Lizenzierung", $"Bestellung wurde erfolgreich storniert. Sie können {App.ProductName} weiterhin kostenlos zur Recherche nutzen.");
                                }
                                else
                                {
                                    Dialog.Information("Lizenzierung", $"Bei der Stornierung ist ein Fehler aufgetreten.");
                                }
                            }
                        }
                        else if (Config.ViewState.CurrentUiConfig.License?.IsActive ?? false)
                        {
                            // With an active licence the management popup opens; without one the
                            // purchase popup opens.
                            new PopupActivationManage().Show();
                        }
                        else
                        {
                            new PopupActivation().Show();
                        }
                    }
                    else
                    {
                        // A signed-out user in Valdaza mode is told the licence is included.
                        // Anyone else signed out is asked to log in.
                        if (Config.App.IsValdaza)
                        {
                            Dialog.Information("Lizenzierung", "Die Lizenz ist bereits im ValdaZa Modus enthalten.");
                        }
                        else
                        {
                            Dialog.Warning("Lizenzierung", "Bitte melden Sie sich an, um eine Lizenz für Ihr Benutzerkonto zu erwerben.");
                        }
                    }
                    break;

                case "OfferRequest":
                    // The dialog returns the form fields as out values. The last one is discarded,
                    // and the request is sent only when the dialog returns true.
                    if (Dialog.OfferRequest(out var name, out var practiceAddress, out var email, out var message, out var number, out _))
                    {
                        if (OrderServerClient.RequestOffer("Individuelles Angebot", practiceAddress, name, number, email, message))
                        {
                            Dialog.Information("Individuelles Angebot", "Vielen Dank für Ihre Anfrage, die Angebotsanfrage wurde versendet. Wir werden uns so rasch wie möglich\r\num Ihr Anliegen kümmern und uns unter Ihrer angegebenen E-Mail-Adresse / Telefonnummer an Sie wenden.");
                        }
                        else
                        {
                            Dialog.Error("Beim Abschicken der Angebotsanfrage ist ein Fehler aufgetreten.");
                        }
                    }
                    break;

                case "Manual":
                    // The inner break is the only success exit. An unknown root directory or a
                    // missing file falls through to the error dialog. The other help-file cases
                    // follow the same pattern.
                    if (Storage.Paths.ApplicationRootDirectory != null)
                    {
                        string manualPath = Storage.ApplicationRootDirectory("help", "Handbuch.pdf");
                        if (manualPath != null && File.Exists(manualPath))
                        {
                            PopupContentViewer.CreatePdf("Handbuch", Blob.FromFile(manualPath)).Show();
                            break;
                        }
                    }
                    Dialog.Error("'Handbuch.pdf' konnte nicht gefunden werden.");
                    break;

                case "PriscusList":
                    if (Storage.Paths.ApplicationRootDirectory != null)
                    {
                        string priscusListPath = Storage.ApplicationRootDirectory("help", "PRISCUS-Liste.pdf");
                        if (priscusListPath != null && File.Exists(priscusListPath))
                        {
                            PopupContentViewer.CreatePdf("PRISCUS-Liste", Blob.FromFile(priscusListPath)).Show();
                            break;
                        }
                    }
                    Dialog.Error("'PRISCUS-Liste.pdf' konnte nicht gefunden werden.");
                    break;

                case "DrugGuidelines":
                    if (Storage.Paths.ApplicationRootDirectory != null)
                    {
                        // The existence of index.html is only used as a check. PopupDrugGuidelines
                        // is created without the path and loads its content itself.
                        string drugGuidelinesPath = Storage.ApplicationRootDirectory(@"docs\amr", "index.html");
                        if (drugGuidelinesPath != null && File.Exists(drugGuidelinesPath))
                        {
                            new PopupDrugGuidelines().Show();
                            break;
                        }
                    }
                    Dialog.Error("'index.html' konnte nicht gefunden werden.");
                    break;

                case "Uaw":
                    // Opens the public reporting web page in the default browser. UseShellExecute
                    // is needed so that the shell handles the URL.
                    Process.Start(new ProcessStartInfo("https://www.dcgma.org/uaw-meldung") { UseShellExecute = true });
                    break;

                case "ChangeLog":
                    if (Storage.Paths.ApplicationRootDirectory != null)
                    {
                        string changeLogPath = Storage.ApplicationRootDirectory("help", "Changelog.txt");
                        if (changeLogPath != null && File.Exists(changeLogPath))
                        {
                            // A header line assigns a fresh list through the indexer, so a
                            // repeated header replaces the earlier section's lines instead of
                            // adding to them.
                            var entries = new Dictionary<string, List<string>>();
                            foreach (string line in File.ReadAllLines(changeLogPath))
                            {
                                // A line like "[x]" starts a new section. Any other line that is
                                // not blank is added to the most recent section. The sections are
                                // then rendered in reverse order from the file.
                                if (line.StartsWith("[") && line.EndsWith("]"))
                                    entries[line.SubstringFrom("[").SubstringUntil("]", true)] = new List<string>();
                                else if (!line.IsNullOrWhiteSpace())
                                    entries.Last().Value.Add(line);
                            }

                            // For example, a file with a section [1.0] followed by a section [1.1]
                            // shows 1.1 first. Each section becomes an h1 heading with an
                            // unordered list of its lines.
                            var entryBuilder = new StringBuilder();
                            foreach (var entry in entries.Reverse())
                            {
                                entryBuilder.AppendLine($"<h1>{entry.Key}</h1>");
                                entryBuilder.AppendLine($"<ul>{entry.Value.Select(item => "<li>" + item + "</li>").AsString()}</ul>");
                            }

                            // The HTML template from the resources has two placeholders: the
                            // header colour, filled with a main colour as an HTML string, and the
                            // body built above.
                            var changeLog = TextResources.ChangeLog
                                .Replace("{HEADERCOLOR}", GalsavanColors.MainColorD2.ToHtmlString())
                                .Replace("{BODY}", entryBuilder.ToString());

                            PopupContentViewer.CreateHtml("Änderungsprotokoll", changeLog).Show();
                            break;
                        }
                    }
                    Dialog.Error("'Changelog.txt' konnte nicht gefunden werden.");
                    break;

                case "TeamViewer":
                    if (Storage.Paths.ApplicationRootDirectory != null)
                    {
                        // Starts the bundled helper executable from the help folder. A missing
                        // file gives the same error dialog as the other help entries.
                        string teamViewerQsPath = Storage.ApplicationRootDirectory("help", $"TeamViewerQS_GALRAVIO.exe");
                        if (teamViewerQsPath != null && File.Exists(teamViewerQsPath))
                        {
                            Process.Start(teamViewerQsPath);
                            break;
                        }
                    }
                    Dialog.Error("'TeamViewerQS_GALRAVIO.exe' konnte nicht gefunden werden.");
                    break;

                case "AdminElectronicPrescription":
                    new PopupEPrescriptionSetupMessage().Show();
                    break;
                
                case "HelpAbout":
                    new PopupAbout().Show();
                    break;

                case "HelpImprint":
                    new PopupImprint().Show();
                    break;

                case "HelpDisclaimer":
                    new PopupDisclaimer().Show();
                    break;
                
                case "SystemInformation":
                    new PopupSystemInformation().Show();
                    break;

                case "ActivateFullVersion":
                    if (Session.Current.IsLoggedIn)
                    {
                        // The confirmation text explains that the full version needs a licence.
                        // Only a positive answer changes the user.
                        if (Dialog.Confirmation("Aktivierung der Vollversion von data4doc", "Durch die Aktivierung der Vollversion können Sie zusätzlich zu den DiGA-Funktionen auch Arzneimittel und Hilfsmittel verordnen. Hierzu ist eine ärztliche Zulassung notwendig." +
                            "\r\n\r\nWichtig:" +
                            "\r\nUm die vollständige Nutzung von data4doc sicherzustellen, ist eine Lizenzierung erforderlich. Ohne diese Lizenzierung bleiben einige Funktionen eingeschränkt." +
                            "\r\n\r\nMöchten Sie die Vollversion von data4doc jetzt aktivieren?", "Ja, Vollversion aktivieren", "Abbrechen"))
                        {
                            // The DiGA flag is saved to the user, then the app restarts, keeping
                            // the elevation the process already has.
                            Session.Current.User.UiConfig.IsDigaMode = false;

                            // The user is stored with the DiGA flag off before the restart, so the
                            // new instance reads the changed UiConfig.
                            Session.UserManagementClient.UpdateUser(Session.Current.User, false, true, false, false, false);

                            // Passing IsElevated as the restart parameter makes an elevated
                            // process restart through runas and an unelevated one start normally.
                            Singletons.ViewModels.MainWindow.RestartCommand.Execute(ApplicationBase.Process.IsElevated);
                        }
                    }
                    else
                    {
                        Dialog.Warning("Aktivierung der Vollversion von data4doc", "Um die Vollversion von data4doc zu aktivieren, müssen Sie sich zuerst registrieren und in data4doc anmelden. Folgen Sie den Anweisungen auf dem Registrierungsbildschirm, um Ihr Konto zu erstellen.");
                    }
                    break;

                default:
                    // An unknown menu name throws here; no dialog is shown.
                    throw new ArgumentException($"'{parameter}' is not a valid parameter.");
            }
        }
        
        /// <summary>
        /// menuIsOpen stays false in every case but a failed validation of the login form, so the
        /// user menu is closed at the end.
        /// </summary>
        private void UserCommand_Execute(string parameter)
        {
            var menuIsOpen = false;

            switch (parameter)
            {
                // on click button event

                case "Login":
                    // The view checks the login form first. If the check fails, no login is
                    // attempted and the menu stays open.
                    if (Singletons.Views.MainWindowMenu.ValidateUserMenu())
                    {
                        // The user name is trimmed and the password is read from the menu view.
                        // Session.Current.SetMedicAvailibility is handed to the login call, so
                        // IsMedicAvailable is set by the time the continuation reads it.
                        Async.Create(() => Session.UserManagementClient.Login(Session.DalverexClient, Session.DataServiceClient, Login.UserName?.Trim(), Singletons.Views.MainWindowMenu.LoginPassword, Session.Current.SetMedicAvailibility))
                            .BusyIndicator(View.BusyIndicator)
                            .Run(login =>
                            {
                                switch (login.Result)
                                {
                                    case GalsavanLoginResult.Success:
                                    case GalsavanLoginResult.SuccessWithoutRemoteAccess:
                                    case GalsavanLoginResult.FallbackSuccess:

                                        // A successful login means at least one user exists, so
                                        // the empty-database flag is cleared.
                                        Session.Current.IsDatabaseEmpty = false;

                                        // A user without a DalverexUserId is passed as "0", since
                                        // GetValueOrDefault gives 0. The typed password is handed
                                        // on only for accounts with IsDalverex set.
                                        Session.Current.Login(login.User, login.User.DalverexUserId.GetValueOrDefault().ToString(), login.User.IsDalverex ? Singletons.Views.MainWindowMenu.LoginPassword : null);

                                        Config.ViewState.UiConfig = login.User.UiConfig;

                                        // Only non-Dalverex accounts can lack a local password.
                                        // Such a login is never remembered.
                                        var isPasswordMissing = !login.User.IsDalverex && login.User.Password == null;
                                        if (!isPasswordMissing && Login.RememberLogin)
                                        {
                                            // The name and the typed password are remembered only
                                            // when the box was ticked and the account has a local
                                            // password.
                                            Config.App.SetLastLogin(Login.UserName, Singletons.Views.MainWindowMenu.LoginPassword);
                                        }

                                        // The typed credentials are cleared after every successful
                                        // login.
                                        Login.UserName = null;
                                        Login.RememberLogin = false;
                                        Singletons.Views.MainWindowMenu.LoginPassword = "";

                                        if (login.User.IsDalverex && login.Result == GalsavanLoginResult.SuccessWithoutRemoteAccess)
                                        {
                                            // Shows the days left of the 90-day offline window.
                                            // For example, 30.2 days after the last Dalverex
                                            // login, it shows 60.
                                            Dialog.Warning("Anmeldung", $"Der Dalverex Server konnte nicht erreicht werden.\r\nEine Anmeldung ohne Dalverex Authentifizierung ist für weitere {Math.Ceiling(90 - (DateTime.Now - login.User.DalverexLoginTimeStamp.Value).TotalDays)} Tage möglich.");
                                        }
                                        else if ((login.User.IsDalverex && login.Result == GalsavanLoginResult.FallbackSuccess) || !Session.Current.IsMedicAvailable)
                                        {
                                            new PopupMedicNotAvailable().Show();
                                        }
                                        
                                        if (isPasswordMissing)
                                        {
                                            Dialog.Information("Anmeldung", "Sie haben noch kein Passwort vergeben. Bitte legen Sie ein Passwort fest, um Ihre Privatsphäre zu schützen.");
                                            // Declining to set a password logs the user out again.
                                            string password = Dialog.CreatePassword(null);
                                            if (password != null)
                                            {
                                                // Only the encrypted form of the new password is
                                                // kept on the user before it is saved.
                                                login.User.Password = PasswordEncryption.Encrypt(password);
                                                Session.UserManagementClient.UpdateUser(login.User);
                                            }
                                            else
                                            {
                                                Session.Current.Logout();
                                                // Returning here skips the licence hint and the
                                                // palliative popup for this login.
                                                return;
                                            }
                                        }

                                        var users = Session.UserManagementClient.GetUsers();
                                        // A pending order is one that was ordered but is not yet
                                        // complete. Any such order, the user's own or another's,
                                        // suppresses the licence hint.
                                        bool otherUserHasOrder = users.Any(u => u.DalverexGuid != Session.Current.User.DalverexGuid && u.UiConfig.LicenseWasOrdered && !u.UiConfig.LicenseComplete);
                                        bool currentUserHasOrder = users.Any(u => u.DalverexGuid == Session.Current.User.DalverexGuid && u.UiConfig.LicenseWasOrdered && !u.UiConfig.LicenseComplete);
                                        bool hasAnyOrder = otherUserHasOrder || currentUserHasOrder;

                                        // The hint appears only for an IsDalverex user outside
                                        // palliative, emergency, Valdaza and DiGA modes, without
                                        // an active licence, who has not chosen to skip it, and
                                        // only while no order is pending.
                                        if (!Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsValdaza && !Config.App.IsDigaMode && Session.Current.User.IsDalverex && !Config.ViewState.UiConfig.License.IsActive && !Config.ViewState.UiConfig.SkipLicenseHint && !hasAnyOrder)
                                        {
                                            new PopupLicenseHint().Show();
                                        }
                                        
                                        // The palliative activation popup is shown when the
                                        // program was started for that activation and palliative
                                        // mode is not yet on.
                                        if (App.IsPalliativeActivation && !Config.App.IsPalliative)
                                        {
                                            new PopupPalliativeActivation().Show();
                                        }
                                        
                                        break;

                                    case GalsavanLoginResult.InvalidCredentials:
                                        Dialog.Warning("Anmeldung", "Benutzername oder Passwort ist ungültig.");
                                        // On wrong credentials the user menu is reopened, so the
                                        // entry can be corrected there.
                                        Menu.IsMenuUserOpen = true;
                                        break;

                                    case GalsavanLoginResult.InactiveUser:
                                        Dialog.Warning("Anmeldung", "Ihr Benutzerkonto ist inaktiv.");
                                        break;

                                    case GalsavanLoginResult.InactiveRegistration:
                                        Dialog.Warning("Anmeldung", "Ihre Registrierung ist inaktiv.");
                                        break;

                                    case GalsavanLoginResult.NeedUnlock:
                                        Dialog.Warning("Anmeldung", "Ihre Registrierung ist noch nicht freigeschaltet. Bitte benutzen Sie dafür den Bestätigungslink in der E-Mail.");
                                        break;

                                    case GalsavanLoginResult.NoRemoteAccessAndLocalLoginFailed:
                                        Dialog.Warning("Anmeldung", "Der Dalverex Server konnte nicht erreicht werden und der zuletzt verwendete Benutzername oder das Passwort ist ungültig.");
                                        Menu.IsMenuUserOpen = true;
                                        break;

                                    case GalsavanLoginResult.FallbackExpired:
                                        // The 90 inside the braces is interpolated as a constant
                                        // and matches the offline window used in the success
                                        // warning.
                                        Dialog.Warning("Anmeldung", $"Der Dalverex Server konnte nicht erreicht werden.\r\nEine Offline-Anmeldung ist nur für {90} Tage möglich. Bitte melden Sie sich erneut an, sobald eine Internetverbindung besteht.");
                                        break;

                                    case GalsavanLoginResult.NeedAssignedMedic:
                                        Dialog.Warning("Anmeldung", $"Mindestens ein zugeordneter Arzt muss angemeldet werden, um Ihr Benutzerkonto freizuschalten.\r\nDie Benutzung ist maximal {90} Tage möglich, nach der letzten Anmeldung eines zugeordneten Arztes.");
                                        break;

                                    case GalsavanLoginResult.Error:
                                        Dialog.Error("Bei der Anmeldung ist ein Fehler aufgetreten.");
                                        Menu.IsMenuUserOpen = true;
                                        break;

                                    default:
                                        // A login result outside the listed values throws instead
                                        // of being ignored.
                                        throw new InvalidEnumArgumentException();
                                }
                            });
                    }
                    else
                    {
                        menuIsOpen = true;
                    }
                    break;

                case "Logout":
                    // The remembered credentials are dropped before the logout, so the next start
                    // does not sign in with them again.
                    Config.App.LastLogin = null;
                    Session.Current.Logout();
                    break;

                case "ResetPassword":
                    // The online check can be bypassed through Config.App.SkipOnlineCheck. Without
                    // a connection the menu is closed and a warning is shown.
                    if (Interop.IsOnline(Config.App.SkipOnlineCheck))
                    {
                        new PopupResetPassword().Show();
                    }
                    else
                    {
                        Menu.IsMenuUserOpen = false;
                        Dialog.Warning("Keine Internetverbindung", "Es ist zur Zeit nicht möglich, das Passwort zurückzusetzen, da keine Internetverbindung besteht.");
                    }
                    break;

                case "Settings":
                    var popupUserSettings = new PopupUserSettings();
                    // Unlike the user-admin popup, this re-runs the login handler every time the
                    // popup closes, with no check on elevation, emergency mode or the signed-in
                    // user.
                    popupUserSettings.Closed += (sender, e) =>
                    {
                        Session_OnLogin(sender, e);
                    };
                    popupUserSettings.Show();
                    break;

                case "ChangePassword":
                    Menu.IsMenuUserOpen = false;
                    // The callback returns true when the password was changed and false when the
                    // current password is wrong. It throws for any other failure. What the dialog
                    // does with each outcome is up to Dialog.ChangePassword.
                    Dialog.ChangePassword(null, (currentPassword, newPassword) =>
                    {
                        if (Session.Current.User.IsDalverex)
                        {
                            // For IsDalverex accounts, the current password is checked by logging
                            // in with the account email.
                            var login = Session.DalverexClient.Login(Session.Current.User.Email, currentPassword);
                            switch (login.Result)
                            {
                                case DalverexLoginResult.Success:
                                    if (Session.DalverexClient.ChangePassword(login.User, newPassword))
                                    {
                                        // The new password is stored encrypted and the timestamp
                                        // is set to now. That timestamp is what the login warning
                                        // measures the 90-day offline window from.
                                        Session.Current.User.DalverexPassword = PasswordEncryption.Encrypt(newPassword);
                                        Session.Current.User.DalverexLoginTimeStamp = DateTime.Now;
                                        Session.UserManagementClient.UpdateUser(Session.Current.User);

                                        // The session's own copy of the credentials is updated
                                        // too, so later calls in this session use the new
                                        // password.
                                        Session.Current.UpdateDalverexData(login.User.Id, newPassword);

                                        if (Config.App.LastLogin != null)
                                        {
                                            // The remembered login is stored as "name:..."; the
                                            // name part is kept and the password is replaced.
                                            Config.App.SetLastLogin(Config.App.LastLogin.Split(':')[0], newPassword);
                                        }
                                        return true;
                                    }
                                    else
                                    {
                                        throw new Exception();
                                    }

                                case DalverexLoginResult.InvalidCredentials:
                                    return false;

                                case DalverexLoginResult.Error:
                                    throw new Exception();

                                default:
                                    throw new InvalidEnumArgumentException();
                            }
                        }
                        else if (Session.Current.User.Password == PasswordEncryption.Encrypt(currentPassword))
                        {
                            Session.Current.User.Password = PasswordEncryption.Encrypt(newPassword);
                            Session.UserManagementClient.UpdateUser(Session.Current.User);

                            if (Config.App.LastLogin != null)
                            {
                                // As in the other branch, the remembered name is kept and only the
                                // password is replaced.
                                Config.App.SetLastLogin(Config.App.LastLogin.Split(':')[0], newPassword);
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    });
                    break;

                case "Register":
                    if (Interop.IsOnline(Config.App.SkipOnlineCheck))
                    {
                        // Registration, like password reset, needs a connection; without one the
                        // menu closes and a warning appears.
                        new PopupRegisterVidal().Show();
                    }
                    else
                    {
                        Menu.IsMenuUserOpen = false;
                        Dialog.Warning("Keine Internetverbindung", "Die Registrierung ist zur Zeit nicht möglich, da keine Internetverbindung besteht.");
                    }
                    break;

                default:
                    throw new ArgumentException($"'{parameter}' is not a valid parameter.");
            }

            // The user menu closes after every action except a failed menu validation on login.
            Menu.IsMenuUserOpen = menuIsOpen;
        }

        private void NotificationCommand_Execute(string parameter)
        {
            // "Clear" is the only accepted parameter; anything else throws.
            if (parameter == "Clear")
            {
                Notifications.Clear();
            }
            else
            {
                throw new ArgumentException($"'{parameter}' is not a valid parameter.");
            }
        }

        private void SearchCommand_Execute()
        {
            // The search is forwarded to the content view model with 0 as its parameter.
            Singletons.ViewModels.MainWindowContent.SearchCommand.Execute(0);
        }

        private void TaskbarCommand_Execute(string parameter)
        {
            if (parameter == "ConfirmBalloon")
            {
                // The UiConfig is replaced only when the flag is not set yet, so repeated
                // confirmations do not write the configuration again.
                if (!Config.ViewState.CurrentUiConfig.TaskbarIconBalloonConfirmed)
                {
                    Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { TaskbarIconBalloonConfirmed = true };
                }
            }
            else
            {
                throw new ArgumentException($"'{parameter}' is not a valid parameter.");
            }
        }

        /// <summary>
        /// Developer actions. OpenFile and OpenDirectory hand the path to Process.Start and show a
        /// warning instead when it does not exist.
        /// </summary>
        private void DebugCommand_Execute(string parameter)
        {
            void OpenFile(string path)
            {
                if (File.Exists(path))
                {
                    Process.Start(path);
                    return;
                }
                MessageBoxes.Warning($"File '{path}' not found.");
            }

            void OpenDirectory(string path)
            {
                if (Directory.Exists(path))
                {
                    Process.Start(path);
                    return;
                }
                MessageBoxes.Warning($"Directory '{path}' not found.");
            }

            switch (parameter)
            {
                case "OpenApplicationDirectory":
                    OpenDirectory(Storage.Paths.ApplicationDirectory);
                    break;

                case "OpenAppDataDirectory":
                    OpenDirectory(Storage.Paths.AppData);
                    break;

                case "OpenApplicationRegistryKey":
                    // Opens the application's key under HKEY_CURRENT_USER in the registry editor.
                    // The using block disposes the key after the extension call.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Storage.Paths.Registry))
                        key.OpenInRegedit();
                    break;

                case "OpenLogFile":
                    OpenFile(Log.LogFileFileName);
                    break;

                case "OpenServerConfigFile":
                    OpenFile(Path.Combine(Storage.Paths.ApplicationDirectory, @"config\config.ini"));
                    break;

                case "OpenUserConfigFile":
                    OpenFile(Path.Combine(Storage.Paths.AppData, @"config\userconfig.ini"));
                    break;

                case "Exception":
                    // Thrown on the calling thread, so it reaches whatever handler catches command
                    // exceptions there.
                    throw GetTestException();

                case "ThreadException":
                    // Three threads throw at 0, 1 and 2 seconds, all routed to
                    // App.HandleException.
                    for (int i = 0; i < 3; i++)
                    {
                        // Copying i into a new local for each pass gives every closure its own
                        // value. The threads therefore sleep 0, 1000 and 2000 milliseconds,
                        // instead of all reading the shared loop variable.
                        int delay = i * 1000;
                        ThreadFactory.StartThread(() =>
                        {
                            Thread.Sleep(delay);
                            throw GetTestException();
                        }, App.HandleException);
                    }
                    break;

                case "Break":
                    if (Debugger.IsAttached)
                        Debugger.Break();
                    break;

                case "RefreshSession":
                    Session.Current.Refresh();
                    break;

                case "WindowRemoveMinSize":
                    View.MinWidth = 0;
                    View.MinHeight = 0;
                    break;

                case "SetPatient":
                    // Fixed test data for a national health insurance member. It is assigned to
                    // PatientModel.Patient like any other patient.
                    int weight = 75, height = 180;
                    PatientModel.Patient = new Patient()
                    {
                        Identifier = "P12345",
                        FirstName = "Max",
                        LastName = "Mustermann",
                        Birthday = new PartialDate(1974, 7, 23),
                        Gender = PatientGender.Male,
                        Street = "Musterstraße 123",
                        CountryCode = "D",
                        ZipCode = "12345",
                        City = "Musterstadt",
                        InsuranceID = "A123456789",
                        InsuranceEndYear = 2024,
                        InsuranceEndMonth = 03,
                        Iknr = "123456789",
                        Wop = "46",
                        InsuranceProvider = PatientInsuranceProvider.NationalHealthInsurance,
                        InsuranceType = PatientInsuranceType.Member,
                        Weight = weight,
                        Height = height,
                        Creatinine = 2.74m,
                        Allergies = new string[] { "Heuschnupfen" },
                    };

                    break;

                case "SetMedPlan":

                    if (Dialog.Text("MedPlan XML", null, 0, 25, null, out string medPlanString))
                    {
                        GalsavanMedPlan medPlan;
                        string[] unknownPzns = new string[0];
                        // Input containing the "<AMTS:MP" marker goes to the eMedPlan decoder.
                        // Anything else goes to the same decoder that ProcessScannerInput uses.
                        if (medPlanString.Contains("<AMTS:MP"))
                        {
                            medPlan = Session.DataServiceClient.DecodeEMedPlan(new[] { medPlanString.Trim() }, out unknownPzns);
                        }
                        else
                        {
                            medPlan = Session.DataServiceClient.DecodeMedPlan(new[] { medPlanString.Trim() }, out unknownPzns);
                        }

                        if (unknownPzns.Any())
                        {
                            Dialog.Warning("Scanner", $"Folgende PZN's wurden nicht gefunden:\r\n\r\n{unknownPzns.Select(pzn => $"• {pzn}").AsMultilineString()}");
                        }

                        // The plan is cleared and the product details refreshed before the decoded
                        // entries are added. The higher-level commentary is copied last, after the
                        // items.
                        PrescriptionModel.MedPlanClear();
                        Singletons.ViewModels.ContentProductDetails.Refresh();

                        medPlan.Blocks.SelectMany(block => block.Entries).ForEach(entry =>
                        {
                            PrescriptionModel.MedPlanAddItem(entry);
                        });
                        
                        PrescriptionModel.MedPlan.Identification.EmpHigherLevelLECommentary = medPlan.Identification.EmpHigherLevelLECommentary;
                    }
                    break;

                case "SetBundle":

                    if (Dialog.Text("BundleID", null, 0, 0, null, out var bundleId))
                    {
                        // A null result from the dialog becomes an empty string before it is
                        // passed to SetBundle.
                        PatientModel.SetBundle(bundleId?.Trim() ?? string.Empty);
                    }
                    break;

                case "UpdateServiceDebug1":

                    // The debug commands go through Session.UpdateServiceClient, not through the
                    // client field set by InitializeUpdateServiceClient.
                    Session.UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.Debug1));
                    break;

                case "UpdateServiceDebug2":

                    Session.UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.Debug2));
                    break;

                case "UpdateServiceDebugLog":

                    Session.UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.DebugLog));
                    break;
                
                case "DebugRestClient":
                    // A new debug window replaces the stored reference each time, even if one is
                    // already open.
                    Singletons.Views.RestClientDebugWindow = new RestClientDebugWindow();
                    Singletons.Views.RestClientDebugWindow.Show();
                    break;

                // The three custom actions are empty cases, so they do nothing and do not throw.
                case "CustomAction1":
                    break;

                case "CustomAction2":
                    break;

                case "CustomAction3":
                    break;

                default:
                    throw new ArgumentException($"'{parameter}' is not a valid parameter.");
            }
        }

        private void PatientCommand_Execute(string parameter)
        {
            switch (parameter)
            {
                case "Edit":
                    Menu.IsMenuPatientOpen = false;

                    // The edit works on a copy of the current patient.
                    var patient = PatientModel.Patient == null ? new Patient() : new Patient(PatientModel.Patient);
                    PopupPatient.Edit(patient).Show();
                    break;

                case "Delete":
                    Menu.IsMenuPatientOpen = false;

                    // Deletion takes two steps: the patient is removed after the first
                    // confirmation. The prescription pool and medication plan are cleared only
                    // after a second one, asked only when either holds data.
                    if (Dialog.Confirmation("Patientendaten entfernen", "Möchten Sie die eingegebenen Patientendaten aus dieser Ansicht entfernen?", "Entfernen", "Behalten"))
                    {
                        PatientModel.Patient = null;

                        if (Singletons.ViewModels.MainWindow.PrescriptionModel.HasDocuments || Singletons.ViewModels.MainWindow.PrescriptionModel.HasMedPlanItems)
                        {
                            if (Dialog.Confirmation("Patientendaten entfernen", "Soll der Rezeptpool / Medikationsplan gelöscht werden?", "Löschen", "Behalten"))
                            {
                                Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear();
                                Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();
                                Singletons.ViewModels.ContentProductDetails.Refresh();
                            }
                        }
                    }
                    break;

                default:
                    throw new ArgumentException($"'{parameter}' is not a valid parameter.");
            }
        }

        private void ShowBundleCommand_Execute()
        {
            Menu.IsMenuPrimarySystemOpen = false;
            
            // Without bundle data only an information dialog appears, and the menu is still closed
            // first.
            if (PatientModel.BundleData == null)
            {
                Dialog.Information("Primärsystemdaten", "Es wurden keine Daten vom Primärsystem übermittelt.");
                return;
            }

            // The received bundle is shown as JSON text, serialized with the second argument set
            // to true.
            PopupContentViewer.CreatePlainText("Primärsystemdaten - Aufruf-Bundle", JSerialize.Serialize(PatientModel.BundleData, true)).Show();
        }

        private void ShowSentStu3BundleCommand_Execute(GalsavanBundleGalsavanPvs parameter)
        {
            Menu.IsMenuPrimarySystemOpen = false;

            PopupContentViewer.CreatePlainText("Primärsystemdaten - Gesendetes Bundle", JSerialize.Serialize(parameter, true)).Show();
        }
        
        private void ShowSentR4BundleCommand_Execute(ValbeRia.Fhir.Entities.R4.GalsavanBundleGalsavanPvs parameter)
        {
            Menu.IsMenuPrimarySystemOpen = false;

            PopupContentViewer.CreatePlainText("Primärsystemdaten - Gesendetes Bundle", JSerialize.Serialize(parameter, true)).Show();
        }

        /// <summary>
        /// ShowDialog, ShowPopup and PrintPdf only forward to the window, so other view models can
        /// reach it through this class.
        /// </summary>
        public DialogResult ShowDialog(Dialog dialog)
        {
            return View.ShowDialog(dialog);
        }

        public void ShowPopup(PopupBase popup)
        {
            View.ShowPopup(popup);
        }

        public void PrintPdf(byte[] pdfFile)
        {
            View.PrintPdf(pdfFile);
        }

        /// <summary>
        /// Decodes a scanned medication-plan page and merges it into the current plan. Pages are
        /// checked for order, and the user may be asked which patient to keep. The scan state lives
        /// in the barcode properties between calls, one call per page.
        /// </summary>
        public void ProcessScannerInput(string str)
        {
            // Only a complete plan that starts with "<MP" and ends with "</MP>" is decoded,
            // ignoring case. Input that was cut off or mixed with typed keys gets the warning at
            // the end instead.
            if (str.StartsWith("<MP", StringComparison.OrdinalIgnoreCase) && str.EndsWith("</MP>", StringComparison.OrdinalIgnoreCase))
            {
                GalsavanMedPlan medPlan = null;
                var unknownPzns = new string[0];

                try
                {
                    // A decoder exception is logged and leaves medPlan null, which leads to the
                    // error dialog below.
                    medPlan = Session.DataServiceClient.DecodeMedPlan(new[] { str }, out unknownPzns);
                }
                catch (Exception e)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while retrieving MedPlan from scanner.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Fhir, e);
                }

                if (medPlan == null)
                {
                    Dialog.Error("Der eingescannte Medikationsplan konnte nicht gelesen werden.");
                    return;
                }

                // Unknown PZNs only trigger a warning. The page is still processed with the
                // entries that were found.
                if (unknownPzns.Any())
                {
                    Dialog.Warning("Scanner", $"Folgende PZN's wurden nicht gefunden:\r\n\r\n{unknownPzns.Select(pzn => $"• {pzn}").AsMultilineString()}");
                }

                // Defaults for a page that passes the checks: add its items, keep the plan, keep
                // the patient. Page 1 and the patient question change these.
                bool clearMedPlan = false;
                bool addItems = true;
                bool overridePatient = false;

                // Pages must arrive in order. Page 1 resets the sequence and clears the plan. A
                // later page is rejected if no page 1 was seen, if it belongs to a different plan
                // identification, or if it is not exactly the next page. For example, after page
                // 1, scanning page 3 asks for page 2.
                var thisPage = medPlan.Blocks.First().Page.Value;
                // Page and page count come from the first block only, and every block's entries
                // are added below.
                var totalPages = medPlan.Blocks.First().PageCount.Value;

                // Page 1 is always accepted, even in the middle of another plan's scan, and
                // restarts the sequence.
                if (thisPage == 1)
                {
                    LastBarcodeIdentifier = medPlan.Identification.IdentificationName;
                    LastBarcodePage = 1;
                    BarcodeDifferentPatientDialogShown = false;
                    clearMedPlan = true;
                }
                else if (thisPage > 1 && LastBarcodeIdentifier == null)
                {
                    Dialog.Warning("Scanner", "Bitte scannen Sie die erste Seite zuerst.");
                    return;
                }
                else if (LastBarcodeIdentifier != medPlan.Identification.IdentificationName)
                {
                    Dialog.Warning("Scanner", "Diese Seite stammt von einem anderen Medikationsplan.");
                    return;
                }
                else if (thisPage != LastBarcodePage + 1)
                {
                    Dialog.Warning("Scanner", $"Vorgang wurde abgebrochen. Bitte scannen Sie Seite {LastBarcodePage + 1}.");
                    return;
                }

                // The patient question is asked at most once per scanned plan. The choice made on
                // one page carries over to its later pages.
                if (!BarcodeDifferentPatientDialogShown)
                {
                    // An empty current plan patient (no names and no birthday parts) simply takes
                    // over the scanned patient.
                    if (PrescriptionModel.MedPlan.Patient.FirstName == null && PrescriptionModel.MedPlan.Patient.LastName == null && !PrescriptionModel.MedPlan.Patient.Birthday.Year.HasValue && !PrescriptionModel.MedPlan.Patient.Birthday.Month.HasValue && !PrescriptionModel.MedPlan.Patient.Birthday.Day.HasValue)
                    {
                        overridePatient = true;
                    }
                    else if (PrescriptionModel.MedPlan.Patient.FirstName == medPlan.Patient.FirstName && PrescriptionModel.MedPlan.Patient.LastName == medPlan.Patient.LastName && PrescriptionModel.MedPlan.Patient.Birthday == medPlan.Patient.Birthday)
                    {
                        // Matching names and birthday also take over the scanned patient, which
                        // can bring in fields such as weight, creatinine or allergies from the
                        // plan.
                        overridePatient = true;
                    }
                    else
                    {
                        var radUseMedPlan = new DialogRadioButton("Patient vom eingescannten Medikationsplan verwenden", "Patient", false, new Thickness(20, 0, 0, 5));
                        var radUseExisting = new DialogRadioButton("Bereits hinterlegten Patienten verwenden", "Patient", false, new Thickness(20, 0, 0, 5));
                        var radCancel = new DialogRadioButton("Scan-Vorgang abbrechen", "Patient", false, new Thickness(20, 0, 0, 0));
                        var valOption = new DialogValidationMessage("Bitte wählen Sie die gewünschte Option.", new Thickness(0, 10, 0, 0));
                        // If Dialog.Show returns null, no flag changes. The page is then added,
                        // the existing patient is kept, and the question comes back on the next
                        // page.
                        if (Dialog.Show(new Dialog(
                            "Abweichender Patient auf dem Medikationsplan",
                            new DialogTextBlock("Der Patient auf dem eingescannten Medikationsplan enthält andere Informationen, als der bereits hinterlegte Patient.", new Thickness(0, 0, 0, 10)),
                            radUseMedPlan,
                            radUseExisting,
                            radCancel,
                            valOption,
                            new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault))
                        {
                            ValidateCallback = (result) =>
                            {
                                // OK is only accepted once one of the three options is selected;
                                // otherwise the validation message shows.
                                valOption.IsValid = radUseMedPlan.IsChecked || radUseExisting.IsChecked || radCancel.IsChecked;
                            }
                        }) != null)
                        {
                            if (radUseMedPlan.IsChecked)
                            {
                                overridePatient = true;
                                // The answer is stored so that later pages of this plan skip the
                                // dialog.
                                BarcodeDifferentPatientDialogShown = true;
                            }
                            else if (radUseExisting.IsChecked)
                            {
                                overridePatient = false;
                                BarcodeDifferentPatientDialogShown = true;
                            }
                            else if (radCancel.IsChecked)
                            {
                                // Cancel adds nothing and leaves the plan as it is. For a later
                                // page, the page counter is not advanced either.
                                clearMedPlan = false;
                                addItems = false;
                                overridePatient = false;
                            }
                        }
                    }
                }

                if (clearMedPlan)
                {
                    // Only page 1 clears the plan, so later pages add to the entries already
                    // collected.
                    PrescriptionModel.MedPlanClear();
                }

                if (addItems)
                {
                    medPlan.Blocks.SelectMany(block => block.Entries).ForEach(entry =>
                    {
                        PrescriptionModel.MedPlanAddItem(entry);
                    });

                    // After the last page, the sequence is reset so that the next scan has to
                    // start at page 1 again. The scan popup is closed.
                    if (thisPage == totalPages)
                    {
                        // After the last page both values are reset. The scan popup is closed if
                        // the presenter still has one open.
                        LastBarcodeIdentifier = null;
                        LastBarcodePage = 0;

                        View.PopupPresenter.FindPopup<PopupScan>()?.Close();
                    }
                    else
                    {
                        // For example, page 2 of 3 stores 2 and asks for page 3.
                        LastBarcodePage = thisPage;
                        Dialog.Information("Scanner", $"Bitte scannen Sie Seite {LastBarcodePage + 1}.");
                    }
                }

                if (overridePatient)
                {
                    PatientModel.Patient = new Patient()
                    {
                        FirstName = medPlan.Patient.FirstName,
                        LastName = medPlan.Patient.LastName,
                        Birthday = medPlan.Patient.Birthday == null ? new PartialDate() : new PartialDate(medPlan.Patient.Birthday),
                        Gender = GetGender(medPlan.Patient.Gender),
                        Title = medPlan.Patient.Title,
                        PrefixWord = medPlan.Patient.PrefixWord,
                        NameSuffix = medPlan.Patient.NameSuffix,
                        InsuranceID = medPlan.Patient.InsuranceID,
                        Weight = medPlan.Patient.Weight,
                        Height = medPlan.Patient.Height,
                        Creatinine = medPlan.Patient.Creatinine,
                        BreastFeeding = medPlan.Patient.BreastFeeding ? true : (bool?)null,
                        Pregnant = medPlan.Patient.Pregnant ? true : (bool?)null,
                        Allergies = medPlan.Patient.Allergies?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0],
                    };

                    // The scanned plan patient is assigned after PatientModel.Patient, so the plan
                    // keeps the scanned values.
                    PrescriptionModel.MedPlan.Patient = medPlan.Patient;
                }

                Singletons.ViewModels.ContentProductDetails.Refresh();
            }
            else
            {
                Dialog.Warning("Scanner", "Der eingescannte Medikationsplan wurde nicht erkannt.\r\nBitte verwenden Sie nicht die Maus oder Tastatur, während der Scanner den Medikationsplan liest.");
            }

            // Maps each plan gender to the patient gender of the same name. A value outside the
            // five throws InvalidEnumArgumentException.
            PatientGender GetGender(GalsavanMedPlanPatientGender gender)
            {
                switch (gender)
                {
                    case GalsavanMedPlanPatientGender.None: return PatientGender.None;
                    case GalsavanMedPlanPatientGender.Male: return PatientGender.Male;
                    case GalsavanMedPlanPatientGender.Female: return PatientGender.Female;
                    case GalsavanMedPlanPatientGender.Diverse: return PatientGender.Diverse;
                    case GalsavanMedPlanPatientGender.Unknown: return PatientGender.Unknown;
                    default: throw new InvalidEnumArgumentException();
                }
            }
        }

        public void RaiseActivated()
        {
            // IsActive is set before the event, so handlers already see the new value.
            IsActive = true;

            Activated?.Invoke(View, EventArgs.Empty);
        }

        public void RaiseDeactivated()
        {
            IsActive = false;

            Deactivated?.Invoke(View, EventArgs.Empty);
        }

        public void RaiseSizeChanged()
        {
            SizeChanged?.Invoke(View, EventArgs.Empty);
        }

        public void RaiseLocationChanged()
        {
            LocationChanged?.Invoke(View, EventArgs.Empty);
        }

        /// <summary>
        /// Starts a background thread that checks for updates once a day and shows a notification
        /// when something is found. lastCheck is a local captured by the thread, so it resets each
        /// time the program starts.
        /// </summary>
        private void InitializeBackgroundUpdate()
        {
            DateTime lastCheck = DateTime.MinValue;

            // Exceptions that escape the thread body are passed to App.HandleException; those
            // inside the loop are caught and logged below.
            ThreadFactory.StartThread(() =>
            {
                // Waits up to two minutes, polling every second, until View can be read, because
                // the loop below dispatches through it.
                CSharp.Timeout(() => CSharp.Try(() => View) != null, TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(1));

                while (true)
                {
                    try
                    {
                        // lastCheck starts at DateTime.MinValue, so the first pass checks at once.
                        // After that, the loop wakes every minute but queries at most once per
                        // day.
                        if (DateTime.Now - lastCheck > TimeSpan.FromDays(1))
                        {
                            lastCheck = DateTime.Now;

                            GetUpdateInformation(out var galsavanVersion, out var proVersion, out var updateServiceVersion);

                            // Any one of the three versions being non-null counts as an update,
                            // and all found versions go into one notification.
                            if (galsavanVersion != null || proVersion != null || updateServiceVersion != null)
                            {
                                // The notification is raised on the UI thread because this loop
                                // runs on a background thread.
                                View.Dispatch(() =>
                                {
                                    NotificationUpdate.Show(galsavanVersion, proVersion, updateServiceVersion, false);
                                });

                                List<string> updateInformation = new List<string>();
                                if (galsavanVersion != null)
                                {
                                    updateInformation.Add($"{App.ProductName} {galsavanVersion?.ToString()} ({Config.Update.UpdateBranch.GetDescription()})");
                                }

                                if (proVersion != null)
                                {
                                    updateInformation.Add($"Pro {proVersion}");
                                }

                                if (updateServiceVersion != null)
                                {
                                    updateInformation.Add($"Update-Service {updateServiceVersion?.ToString()}");
                                }
                                
                                // The log lists the number of updates found, then each one, then
                                // the running version and build configuration.
                                Log.Write(LogEntrySeverity.Information, LogEntrySource.UpdateRequest, LogEntryType.Options, $"Background update thread found {updateInformation.Count} updates: {updateInformation.AsString(", ")}; Current {App.ProductName} version is: {ApplicationBase.Version?.ToString()} ({ApplicationBase.Process.AssemblyConfiguration})");
                            }
                            else
                            {
                                Log.Write(LogEntrySeverity.Information, LogEntrySource.UpdateRequest, LogEntryType.Options, $"Background update thread found no updates; Current version is: {ApplicationBase.Version?.ToString()} ({ApplicationBase.Process.AssemblyConfiguration})");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while checking for updates in background.");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
                    }

                    // The sleep also runs after a caught exception, so a failing check is retried
                    // a minute later without changing lastCheck back.
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }, App.HandleException);
        }

        /// <summary>
        /// The try around StartThread only covers starting the thread. Anything thrown later inside
        /// the lambda is outside it and goes to App.HandleException.
        /// </summary>
        private void InitializeUpdateServiceClient()
        {
            try
            {
                ThreadFactory.StartThread(async () =>
                {
                    // The client is stored in a field before it is initialized and used.
                    _UpdateServiceClient = Session.UpdateServiceClient;
                    _UpdateServiceClient.Initialize();

                    // The Pro metadata is sent and awaited before the settings, so the service
                    // receives the two commands in this order.
                    await _UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.SetProMetaData)
                    {
                        Content = JSerialize.Serialize(DataLookup.ProMetaData),
                    });

                    await _UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.SetSettings)
                    {
                        Content = JSerialize.Serialize(new UpdateServiceSettings()
                        {
                            InstallTime = Config.App.AutomaticUpdateInstallTime ?? new TimeSpan(17, 00, 00),
                            IsEnabled = Config.App.IsAutomaticUpdateEnabled,
                            AppSystem = App.IsData4Care ? GalsavanUpdateSystem.Data4CareAppClient : GalsavanUpdateSystem.GalsavanAppClient,
                            DownloadFolder = Config.App.AutomaticUpdateDownloadFolder == "temp" ? string.Empty : Config.App.AutomaticUpdateDownloadFolder,
                            DirectDownload = Config.App.AutomaticUpdateDirectDownload,
                            DatabaseConnectionString = Config.Database.ConnectionString
                        })
                    });

                    // Keeps the update-service thread alive for as long as the connection wait
                    // returns.
                    while (true)
                    {
                        // Each Wait call blocks on the connection, and the loop calls it again
                        // whenever it returns.
                        _UpdateServiceClient.Connection.Wait();
                    }

                }, App.HandleException);
            }
            catch (Exception e)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while synchronizing with the update-service.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
            }
        }

        /// <summary>
        /// Rebuilds all patient-dependent prescription data from PatientModel and the session. It
        /// is called from every session, login and patient change, and does nothing until
        /// PrescriptionModel exists.
        /// </summary>
        internal void UpdatePatient()
        {
            if (PrescriptionModel != null)
            {
                // BSNR and LANR come from the signed-in user unless emergency or Valdaza mode is
                // on, or DiGA mode is on without an active licence. In those cases they come from
                // the received bundle. For example, DiGA mode without a licence uses
                // PatientModel.BundleLanr.
                PrescriptionModel.Patient = new PrescriptionPatient(
                        patient: PatientModel.Patient,
                        insuranceCompanyGroup: PatientModel.SelectedInsuranceCompanyGroup,
                        bsnr: (!Config.App.IsEmergency && !Config.App.IsValdaza) && (!Config.App.IsDigaMode || Session.Current?.User?.UiConfig?.License?.IsActive == true) ? Session.Current.User?.SelectedBusinessUnit?.Bsnr : PatientModel?.BundleBsnr,
                        lanr: (!Config.App.IsEmergency && !Config.App.IsValdaza) && (!Config.App.IsDigaMode || Session.Current?.User?.UiConfig?.License?.IsActive == true) ? Session.Current.User?.EffectiveLanr : PatientModel?.BundleLanr,
                        prescriptionModel: PrescriptionModel);

                // The author is taken from the user's selected business unit, so every field
                // except possibly the LANR is null when no user is signed in.
                PrescriptionModel.MedPlan.Author = new GalsavanMedPlanAuthor()
                {
                    Name = Session.Current.User?.SelectedBusinessUnit?.Name,
                    Email = Session.Current.User?.SelectedBusinessUnit?.Email,
                    Phone = Session.Current.User?.SelectedBusinessUnit?.Phone,
                    Street = Session.Current.User?.SelectedBusinessUnit?.Street,
                    ZipCode = Session.Current.User?.SelectedBusinessUnit?.ZipCode,
                    City = Session.Current.User?.SelectedBusinessUnit?.City,
                    Lanr = ((!Config.App.IsEmergency && !Config.App.IsValdaza) && (!Config.App.IsDigaMode || Session.Current?.User?.UiConfig?.License?.IsActive == true) ? Session.Current.User?.EffectiveLanr : PatientModel?.BundleLanr),
                };

                // The plan patient is rebuilt from PatientModel.Patient each time. Without a
                // patient all text fields are null, the flags are false and the allergies an empty
                // string.
                PrescriptionModel.MedPlan.Patient = new GalsavanMedPlanPatient()
                {
                    InsuranceID = PatientModel.Patient?.InsuranceID,
                    FirstName = PatientModel.Patient?.FirstName,
                    LastName = PatientModel.Patient?.LastName,
                    Title = PatientModel.Patient?.Title,
                    PrefixWord = PatientModel.Patient?.PrefixWord,
                    NameSuffix = PatientModel.Patient?.NameSuffix,
                    Birthday = PatientModel.Patient?.Birthday == null ? new PartialDate() : new PartialDate(PatientModel.Patient.Birthday),
                    Weight = PatientModel.Patient?.Weight,
                    Height = PatientModel.Patient?.Height,
                    Creatinine = PatientModel.Patient?.Creatinine,
                    Pregnant = PatientModel.Patient?.Pregnant == true,
                    BreastFeeding = PatientModel.Patient?.BreastFeeding == true,
                    Allergies = PatientModel.Patient?.Allergies?.ExceptNull().AsString(",") ?? "",
                };

                // Handling of freeOfCharge, billable and BVG
                foreach (var document in PrescriptionModel.PrescriptionDocuments)
                {
                    // Every document is either free of charge (under 18) or billable. A patient
                    // with Ser status also gets BVG and is free of charge.
                    if (PatientModel.Patient?.IsAgeUnder18 ?? false)
                    {
                        // The branches only set one flag to true. Neither clears the flag set by
                        // the other branch on an earlier call.
                        document.FreeOfCharge = true;
                    }
                    else
                    {
                        document.Billable = true;
                    }

                    // The status comes from the prescription patient built above. Bvg is reset
                    // first, so it is true only while the current patient has Ser status.
                    document.Status = PrescriptionModel.Patient.Status;
                    document.Bvg = false;

                    if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.Bpg == PatientBpg.Ser)
                    {
                        document.Bvg = true;
                        document.FreeOfCharge = true;
                    }
                }

            }
        }

        /// <summary>
        /// A stored care licence leads to the registration popup, which receives the optional close
        /// callback. Without one, the user is told that registration is not possible yet.
        /// </summary>
        public void CheckIfCareSystemRegistered(Action closeCallback = null)
        {
            if (Session.Current.User.UiConfig.CareLicense != null)
            {
                Dialog.Information("System Registrierung", $"Das System ist noch nicht registriert. Bitte registrieren Sie das System, um die volle Funktionalität zu nutzen.");

                PopupAccountSystemRegistration.Create(closeCallback).Show();
            }
            else
            {
                Dialog.Information("System Registrierung", $"Das System ist noch nicht registriert. Eine Registrierung ist derzeit nicht möglich,\r\nda Ihre Lizenz noch nicht freigeschaltet wurde oder Sie keine besitzen.");
            }
        }

        /// <summary>
        /// The first check runs at once when the thread starts and then every 30 minutes. Passing
        /// false keeps the 30-minute throttle of UpdateCareLicense in force.
        /// </summary>
        public void InitializeData4careLicenseCheck()
        {
            ThreadFactory.StartThread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            UpdateCareLicense(false);
                        }
                        catch (Exception e)
                        {
                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while checking data4care license.");
                            Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Fhir, e);
                        }

                        // The licence is checked every 30 minutes. Exceptions are logged, and the
                        // loop keeps running.
                        Thread.Sleep(TimeSpan.FromMinutes(30));
                    }
                },
                App.HandleException);
        }

        public void RefreshDigaMode()
        {
            // DiGA mode applies only when it is configured and the user has no active licence.
            IsDigaMode = Config.App.IsDigaMode && Session.Current?.User?.UiConfig?.License?.IsActive != true;
        }

        /// <summary>
        /// Refreshes the care licence from the server, from the cached user config, or marks it for
        /// recall. The result goes onto the care user, the current view state and the server
        /// workstation, and force skips the 30-minute throttle.
        /// </summary>
        public void UpdateCareLicense(bool force = false)
        {
            if (!Session.Current.IsLoggedIn)
                return;

            // The last-check time is kept as a dictionary value in user management. It is written
            // as "yyyy-MM-dd HH:mm:ss" and read back with DateTime.TryParse.
            string lastCheckValue = Session.UserManagementClient.GetDictionaryValue("CareLicenseLastCheck");
            DateTime lastCheck = DateTime.MinValue;
            bool checkRequired = true;
            // The server workstation may be null. Then no hardware id is sent and
            // ApplyToWorkstation does nothing.
            var serverWorkstation = Session.UserManagementClient.GetServerWorkstation();
            // Called for its effect; its return value is not used here.
            SecureHardwareIdManager.GetOrCreateHardwareId();

            // A missing or unparsable timestamp forces a check.
            if (!lastCheckValue.IsNullOrEmpty() && DateTime.TryParse(lastCheckValue, out lastCheck))
            {
                // The server is queried at most every 30 minutes unless forced. For example, with
                // the last check at 10:00, a call at 10:31 queries the server and a call at 10:20
                // uses the cached values.
                checkRequired = DateTime.Now.Subtract(lastCheck).TotalMinutes > 30;
            }

            // Copies only the four licence fields into the current view-state config and keeps its
            // other settings.
            void ApplyToViewState(UiConfig source)
            {
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig)
                {
                    CareLicense = source.CareLicense,
                    LicenseWaitingForActivation = source.LicenseWaitingForActivation,
                    LicenseMissing = source.LicenseMissing,
                    LicenseMustBeRecalled = source.LicenseMustBeRecalled,
                };
            }

            // Writes the same four fields onto the server workstation and saves it, so other
            // workstations can read the licence state from there.
            void ApplyToWorkstation(UiConfig source)
            {
                if (serverWorkstation != null)
                {
                    serverWorkstation.UiConfig = new UiConfig(serverWorkstation.UiConfig)
                    {
                        CareLicense = source.CareLicense,
                        LicenseWaitingForActivation = source.LicenseWaitingForActivation,
                        LicenseMissing = source.LicenseMissing,
                        LicenseMustBeRecalled = source.LicenseMustBeRecalled,
                    };
                    Session.UserManagementClient.UpdateWorkstation(serverWorkstation, true);
                }
            }

            // Three paths follow: server reachable, then query or use the cache; unreachable for
            // more than 20 days since the last check, then recall; otherwise the cache. A
            // never-checked licence has lastCheck at MinValue and takes the cache path.
            if (Session.CareClient.IsServerAvailable())
            {
                if (checkRequired || force)
                {
                    try
                    {
                        var careUser = Session.UserManagementClient.GetCareUser();
                        string hardwareId = serverWorkstation?.HardwareId;
                        // The licence is requested for the care user's facility and the server
                        // workstation's hardware id.
                        var licenseResult = Session.CareClient.GetLicense(careUser.CareFacilityId, hardwareId);
                        bool licenseLocked = false;

                        // licenseLocked is set only when a licence goes from unlocked to locked,
                        // so the dialog appears once per change.
                        if (careUser.UiConfig.CareLicense != null && licenseResult.License != null)
                        {
                            if (careUser.UiConfig.CareLicense?.IsUnlocked != licenseResult.License?.IsUnlocked && licenseResult.License?.IsUnlocked == false)
                            {
                                licenseLocked = true;
                            }
                        }

                        if (licenseResult.Status == CareResponseStatus.Success)
                        {
                            // On success the licence is stored and all three warning flags are
                            // cleared. The care user is saved first, then the view state and the
                            // workstation follow.
                            var uiConfig = new UiConfig(careUser.UiConfig) { CareLicense = licenseResult.License, LicenseWaitingForActivation = false, LicenseMissing = false, LicenseMustBeRecalled = false };
                            careUser.UiConfig = uiConfig;
                            Session.UserManagementClient.UpdateCareUser(careUser, true);
                            ApplyToViewState(uiConfig);
                            ApplyToWorkstation(uiConfig);

                            Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "CareLicense successfully updated from CareClient.");
                        }
                        else if (licenseResult.Status == CareResponseStatus.LicenseNotActivated)
                        {
                            // A licence that is not yet activated is removed locally and only the
                            // waiting flag is set.
                            var uiConfig = new UiConfig(careUser.UiConfig) { CareLicense = null, LicenseWaitingForActivation = true, LicenseMissing = false, LicenseMustBeRecalled = false };
                            careUser.UiConfig = uiConfig;
                            Session.UserManagementClient.UpdateCareUser(careUser, true);
                            ApplyToViewState(uiConfig);
                            ApplyToWorkstation(uiConfig);

                            Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "CareLicense is waiting for activation.");
                        }
                        else if (licenseResult.Status == CareResponseStatus.LicenseNotFound)
                        {
                            var uiConfig = new UiConfig(careUser.UiConfig) { CareLicense = null, LicenseWaitingForActivation = false, LicenseMissing = true, LicenseMustBeRecalled = false };
                            careUser.UiConfig = uiConfig;
                            Session.UserManagementClient.UpdateCareUser(careUser, true);
                            ApplyToViewState(uiConfig);
                            ApplyToWorkstation(uiConfig);

                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "No CareLicense found for user.");
                        }
                        else if (licenseResult.Status == CareResponseStatus.Unauthorized)
                        {
                            // Unauthorized starts out as a missing licence. After a successful new
                            // login, the licence is requested again and the flags follow the new
                            // status.
                            var uiConfig = new UiConfig(careUser.UiConfig) { CareLicense = null, LicenseWaitingForActivation = false, LicenseMissing = true, LicenseMustBeRecalled = false };

                            // renew the session with the stored refresh token and request the license again
                            var careLogin = Session.Current.Workstation?.CareRefreshToken != null ? Session.CareClient.Refresh(Session.Current.Workstation.CareRefreshToken) : Session.CareClient.Login(Session.Current.CareUserEmail, Session.Current.CareUserPassword);
                            if (careLogin.Status == CareResponseStatus.Success)
                            {
                                licenseResult = Session.CareClient.GetLicense(careUser.CareFacilityId, hardwareId);
                                // The licence from the second request is stored whatever its
                                // status, and the flags are set for the two known failure
                                // statuses.
                                uiConfig.CareLicense = licenseResult.License;

                                if (licenseResult.Status == CareResponseStatus.LicenseNotFound)
                                    uiConfig.LicenseMissing = true;
                                else if (licenseResult.Status == CareResponseStatus.LicenseNotActivated)
                                    uiConfig.LicenseWaitingForActivation = true;

                                // The new refresh token is kept on the workstation for the next
                                // Unauthorized response.
                                Session.Current.Workstation.CareRefreshToken = careLogin.RefreshToken;
                            }

                            careUser.UiConfig = uiConfig;
                            Session.UserManagementClient.UpdateCareUser(careUser, true);
                            ApplyToViewState(uiConfig);
                            ApplyToWorkstation(uiConfig);
                        }
                        else
                        {
                            // Any other status changes nothing stored, but the timestamp below is
                            // still written.
                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, $"Failed to retrieve CareLicense. Status: {licenseResult.Status}");
                        }

                        // When the licence has no medication plan, the medication-plan interaction
                        // and add options are switched off.
                        if (Config.ViewState.CurrentUiConfig.CareLicense?.IsMedPlanActive == false)
                        {
                            Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { InteractionMedPlan = false, AddToMedPlan = false };
                        }

                        // The timestamp is written after every completed query, whatever the
                        // status, so failures are also throttled.
                        Session.UserManagementClient.SetDictionaryValue("CareLicenseLastCheck", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        if (licenseLocked)
                        {
                            // The dialog is dispatched to the window because this method also runs
                            // on the licence-check thread.
                            View.Dispatch(() =>
                            {
                                Dialog.Information("Lizenz", "Ihre Lizenz wurde gesperrt. Bitte kontaktieren Sie den Support, um die Lizenz zu entsperren.");
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught while updating CareLicense.");
                        Log.Exception(LogEntrySeverity.Error, LogEntrySource.Fhir, e);

                        try
                        {
                            var user = Session.Current.User;
                            if (user?.UiConfig != null)
                            {
                                // After an error, the signed-in user's whole UiConfig is copied
                                // into the view state, not only the licence fields.
                                Config.ViewState.CurrentUiConfig = new UiConfig(user.UiConfig);
                                Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "Fallback: CareLicense loaded from cached UiConfig after error.");
                            }
                        }
                        catch (Exception fallbackException)
                        {
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "Exception caught during CareLicense fallback.");
                            Log.Exception(LogEntrySeverity.Error, LogEntrySource.Fhir, fallbackException);
                        }
                    }
                }
                else
                {
                    // Within the 30 minutes, the cached state is applied to the view only; the
                    // workstation is not written.
                    var careUser = Session.UserManagementClient.GetCareUser();
                    if (careUser.UiConfig != null)
                    {
                        ApplyToViewState(careUser.UiConfig);
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "CareLicense loaded from cached UiConfig.");
                    }
                }
            }
            else if (lastCheck != DateTime.MinValue && DateTime.Now.Subtract(lastCheck).TotalDays > 20)
            {
                // For example, with the last successful check 21 days ago and the server down, the
                // licence is locked locally and marked for recall.
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Fhir, LogEntryType.Options, "CareClient server unavailable for more than 20 days. Setting LicenseMustBeRecalled to true and CareLicense.IsUnlocked to false.");

                var careUser = Session.UserManagementClient.GetCareUser();
                if (careUser?.UiConfig != null)
                {
                    var careLicense = careUser.UiConfig.CareLicense;
                    if (careLicense != null)
                    {
                        // The licence object is changed in place before it goes into the new
                        // UiConfig copy.
                        careLicense.IsUnlocked = false;
                    }

                    var uiConfig = new UiConfig(careUser.UiConfig) { CareLicense = careLicense, LicenseMustBeRecalled = true };
                    careUser.UiConfig = uiConfig;
                    Session.UserManagementClient.UpdateCareUser(careUser, true);
                    ApplyToViewState(uiConfig);
                    ApplyToWorkstation(uiConfig);
                }
            }
            else
            {
                var careUser = Session.UserManagementClient.GetCareUser();
                if (careUser?.UiConfig != null)
                {
                    ApplyToViewState(careUser.UiConfig);
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Fhir, LogEntryType.Options, "CareClient server unavailable, using cached CareLicense.");
                }
            }

            if (Config.ViewState.CurrentUiConfig?.CareLicense != null)
            {
                var currentLicense = Config.ViewState.CurrentUiConfig.CareLicense;
                // An expired or locked licence is only logged here.
                if (!currentLicense.IsUnlocked || (currentLicense.ExpirationDate.HasValue && DateTime.Now >= currentLicense.ExpirationDate.Value))
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Fhir, LogEntryType.Options, "CareLicense has been locked or is expired.");
                }
            }
        }

        /// <summary>
        /// Works out which updates to offer: each out value is the offered version, or null when
        /// there is nothing to install. As a side effect it also stores the pending app release
        /// date in Config.App.
        /// </summary>
        public static void GetUpdateInformation(out Version galsavanVersion, out string proVersion, out Version updateServiceVersion)
        {
            string installedProVersion = GalsavanUpdate.GetInstalledVersion(GalsavanUpdateSystem.Pro, Session.DataServiceClient.ProServiceName);
            // The installed update-service version is parsed now, so it can be compared on its
            // first three parts at the end.
            Version installedUpdateServiceVersion = ParseVersion(GalsavanUpdate.GetInstalledVersion(GalsavanUpdateSystem.UpdateService, string.Empty));

            galsavanVersion = ParseVersion(GalsavanUpdate.GetCurrentVersion(GalsavanUpdateSystem.GalsavanAppClient, Config.Update.UpdateBranch));
            DateTime? galsavanReleaseDate = GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.GalsavanAppClient, Config.Update.UpdateBranch);

            // preview and pilot branches ship the release build
            UpdateBranch? buildBranch = EnumEx.FindValueByDescription<UpdateBranch>(ApplicationBase.Process.AssemblyConfiguration);
            // Preview and Pilot update branches are treated as Release when matched against the
            // build configuration. For example, with the Pilot branch configured, a Release build
            // of 5.2.0 and 5.2.0 offered on the server, no app update is reported.
            UpdateBranch comparableBranch = Config.Update.UpdateBranch == UpdateBranch.Preview || Config.Update.UpdateBranch == UpdateBranch.Pilot ? UpdateBranch.Release : Config.Update.UpdateBranch;
            // The app version is dropped only when the build branch matches and the offered
            // version is not newer. A build from a different branch keeps any offered version.
            if (buildBranch == comparableBranch && galsavanVersion <= ApplicationBase.Version)
            {
                galsavanVersion = null;
            }

            // A Debug build running in debug mode loses its release date, so its app version is
            // dropped below unless update simulation is on.
            if (buildBranch == UpdateBranch.Debug && ApplicationBase.DebugMode)
            {
                galsavanReleaseDate = null;
            }

            // The release date is stored only while an app update is still pending. This happens
            // before the check below, so a version without a release date still clears the stored
            // date.
            Config.App.UpdateReleaseDate = galsavanVersion != null ? galsavanReleaseDate : null;

            // An app version without a release date is never offered unless update simulation is
            // on.
            if (!galsavanReleaseDate.HasValue && !App.IsAppUpdateSimulationEnabled)
            {
                galsavanVersion = null;
            }

            // The Pro and update-service versions are fetched for the same configured branch as
            // the app.
            proVersion = GalsavanUpdate.GetCurrentVersion(GalsavanUpdateSystem.Pro, Config.Update.UpdateBranch);
            DateTime? proReleaseDate = GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.Pro, Config.Update.UpdateBranch);
            updateServiceVersion = ParseVersion(GalsavanUpdate.GetCurrentVersion(GalsavanUpdateSystem.UpdateService, Config.Update.UpdateBranch));

            // When no installed Pro version is registered, it is taken from the metadata version
            // text up to the first space, with a fixed value as the last fallback.
            if (installedProVersion.IsNullOrEmpty())
            {
                installedProVersion = DataLookup.ProMetaData.Version.SubstringUntil(" ");
                if (installedProVersion.IsNullOrEmpty())
                {
                    installedProVersion = "6.7.3";
                }
            }

            // With ForceInstall set to 1, the method returns here, so the Pro and update-service
            // versions are reported as fetched without the installed-version filters below.
            if (Config.Install.ForceInstall == 1)
                return;

            // A Pro version is dropped when it has no release date. It is also dropped when it
            // equals the installed version and its release date equals the installed data's drug
            // date, unless data-update simulation is on. The same version with a newer date is
            // still reported.
            if (proVersion == null || !proReleaseDate.HasValue)
            {
                proVersion = null;
            }
            else if (proVersion == installedProVersion && proReleaseDate == DataLookup.ProMetaData.DatabaseDrugDate && !App.IsDataUpdateSimulationEnabled)
            {
                proVersion = null;
            }

            if (installedUpdateServiceVersion == null || updateServiceVersion == null || new Version(installedUpdateServiceVersion.ToString(3)) == new Version(updateServiceVersion.ToString(3)))
            {
                updateServiceVersion = null;
            }
        }

        internal static Exception GetTestException()
        {
            // The message includes the current time, so repeated test exceptions can be told apart
            // in the log.
            return new Exception($"This is a test exception, manually thrown from the debug button. The exception was raised at {DateTime.Now}.");
        }

        private static Version ParseVersion(string value)
        {
            // Null or empty text gives null. Text the Version constructor cannot parse makes it
            // throw, and the exception reaches the caller.
            return value.IsNullOrEmpty() ? null : new Version(value);
        }

        #endregion
    }
}
