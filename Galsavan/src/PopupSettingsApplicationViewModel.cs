/*
 * A settings popup view model for the application: the constructor copies the current app,
 * database and UI configuration into bindable properties, and the popup edits them. Setters keep
 * related options consistent and resize the owning view whenever the stand-alone e-prescription
 * option or the storage-path validity changes. SaveAutomaticUpdateSettings starts the update
 * service if needed and sends it metadata, settings and enable or disable commands when its
 * connection is open. It then writes the update options back to Config.App. Read-only properties
 * derive edition, license and interaction visibility flags from App, Config and the current
 * session.
 */
using ObnoNix.Models;
using GalsavanData.Configuration;
using System;
using System.ServiceProcess;
using ValbeRia.Logging;
using System.Threading.Tasks;
using GalsavanData.Update;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel;
using Galsavan;
using System.Collections.Generic;
using ZalvoVel.Extensions;
using System.Linq;

namespace Galsavan
{
    /// <summary>
    /// Holds the popup reference in View, which ChangePopupHeight writes to, so View has to be set
    /// before any setter that resizes runs.
    /// </summary>
    public sealed class PopupSettingsApplicationViewModel : ViewModelBase
    {
        private UiConfig _UiConfig;
        private bool _StartupHouseList;
        private bool _UseElectronicPrescriptionByDefault;
        private bool _UseGalsavanForCreationElectronicPrescription;
        private bool _UseElectronicPrescriptionStandAlone;
        private string _EPrescriptionsStoragePath;
        private bool _IsValidEPrescriptionsStoragePath;
        private bool _EnableUpdateView;
        private bool _IsAutomaticUpdateEnabled;
        /// <summary>
        /// A 17:00 install time is the default here, in the setter's null case and in the
        /// constructor, so the property never returns null.
        /// </summary>
        private TimeSpan? _AutomaticUpdateInstallTime = new TimeSpan(17, 00, 0);
        private bool _AutomaticUpdateDirectDownload;
        private bool _IsAutomaticUpdateDownloadFolderTemp;
        private string _AutomaticUpdateDownloadFolder;
        private string _AutomaticUpdateHost;
        private string _EnableUpdateViewText;
        private bool _KeepWindowInBackgroundOnPVSDataTransfer;

        public PopupSettingsApplication View { get; }

        public UiConfig UiConfig
        {
            get => _UiConfig;
            set => Set(ref _UiConfig, value);
        }

        public bool StartupHouseList
        {
            get => _StartupHouseList;
            set => Set(ref _StartupHouseList, value);
        }

        public bool UseElectronicPrescriptionByDefault
        {
            get => _UseElectronicPrescriptionByDefault;
            set => Set(ref _UseElectronicPrescriptionByDefault, value);
        }

        public bool UseGalsavanForCreationElectronicPrescription
        {
            get => _UseGalsavanForCreationElectronicPrescription;
            set
            {
                // Switching creation off also clears stand-alone mode. That setter resizes the
                // popup before this flag is stored.
                if (!value)
                    UseElectronicPrescriptionStandAlone = false;

                Set(ref _UseGalsavanForCreationElectronicPrescription, value);
            }
        }

        public bool UseElectronicPrescriptionStandAlone
        {
            get => _UseElectronicPrescriptionStandAlone;
            set
            {
                // ChangePopupHeight reads the backing field, so the value is stored first and the
                // height then reflects the new state.
                Set(ref _UseElectronicPrescriptionStandAlone, value);
                ChangePopupHeight();
            }
        }

        public bool IsValidEPrescriptionsStoragePath
        {
            get => _IsValidEPrescriptionsStoragePath;
            set
            {
                // An invalid path only adds height when stand-alone mode is on: it gives 520
                // instead of 500.
                Set(ref _IsValidEPrescriptionsStoragePath, value);
                ChangePopupHeight();
            }
        }

        public string EPrescriptionsStoragePath
        {
            get => _EPrescriptionsStoragePath;
            set => Set(ref _EPrescriptionsStoragePath, value);
        }

        public bool EnableUpdateView
        {
            get => _EnableUpdateView;
            set => Set(ref _EnableUpdateView, value);
        }

        public bool IsAutomaticUpdateEnabled
        {
            get => _IsAutomaticUpdateEnabled;
            set => Set(ref _IsAutomaticUpdateEnabled, value);
        }

        public TimeSpan? AutomaticUpdateInstallTime
        {
            get => _AutomaticUpdateInstallTime;
            set
            {
                // Null falls back to 17:00 rather than being stored. Together with the non-null
                // field default, this makes the later GetValueOrDefault in the save path never
                // yield midnight from a null.
                if (value == null)
                {
                    Set(ref _AutomaticUpdateInstallTime, new TimeSpan(17, 0, 0));
                    return;
                }

                Set(ref _AutomaticUpdateInstallTime, value);
            }
        }

        public bool IsAutomaticUpdateDownloadFolderTemp
        {
            get => _IsAutomaticUpdateDownloadFolderTemp;
            set
            {
                // "temp" is used as a marker value in the folder. Turning the flag off clears the
                // folder only if it still holds exactly "temp", so a real path typed by the user
                // is kept.
                if (value)
                    AutomaticUpdateDownloadFolder = "temp";
                else if (AutomaticUpdateDownloadFolder == "temp")
                    AutomaticUpdateDownloadFolder = string.Empty;

                Set(ref _IsAutomaticUpdateDownloadFolderTemp, value);
            }
        }

        public string AutomaticUpdateDownloadFolder
        {
            get => _AutomaticUpdateDownloadFolder;
            set => Set(ref _AutomaticUpdateDownloadFolder, value);
        }

        public bool AutomaticUpdateDirectDownload
        {
            get => _AutomaticUpdateDirectDownload;
            set => Set(ref _AutomaticUpdateDirectDownload, value);
        }

        public string AutomaticUpdateHost
        {
            get => _AutomaticUpdateHost;
            set => Set(ref _AutomaticUpdateHost, value);
        }

        public string EnableUpdateViewText
        {
            get => _EnableUpdateViewText;
            set => Set(ref _EnableUpdateViewText, value);
        }

        public bool KeepWindowInBackgroundOnPVSDataTransfer
        {
            get => _KeepWindowInBackgroundOnPVSDataTransfer;
            set => Set(ref _KeepWindowInBackgroundOnPVSDataTransfer, value);
        }

        /// <summary>
        /// The expression is rebuilt on every read, so each binding access creates a new
        /// dictionary.
        /// </summary>
        public Dictionary<GalsavanInteractionSeverity, string> InteractionSeverities => EnumEx.GetDescriptionLookup<GalsavanInteractionSeverity>().Reverse().ToDictionary();

        public bool IsData4Care => App.IsData4Care;

        public bool IsData4Doc => App.IsData4Doc;

        public bool IsSpecialMode
        {
            get
            {
                // data4care always counts as special. In Diga mode the result is true unless the
                // current user's license is active. Because !null is null, a missing session,
                // user, config or license gives true.
                if (App.IsData4Care)
                {
                    return true;
                }
                else if (Config.App.IsDigaMode)
                {
                    // obwohl es kein data4care ist sollte die interaktionen bei Nicht Diga Berechtigten trotzdem verdeckt sein
                    return !Singletons.Session.Current?.User?.UiConfig?.License?.IsActive ?? true;
                }

                return false;
            }
        }

        public bool HideInteractions
        {
            get
            {
                // The outer branch is skipped only for data4care with a care license whose
                // IsAmtsActive is explicitly false. A null CareLicense compares unequal to false,
                // so data4care without a license falls through to the Diga check and, outside Diga
                // mode, shows interactions.
                if (!App.IsData4Care || !(Config.ViewState.CurrentUiConfig.CareLicense?.IsAmtsActive == false))
                {
                    if (Config.App.IsDigaMode)
                    {
                        // obwohl es kein data4care ist sollte die interaktionen bei Nicht Diga Berechtigten trotzdem verdeckt sein
                        return !Singletons.Session.Current?.User?.UiConfig?.License?.IsActive ?? true;
                    }

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// With no care license, both license flags report false.
        /// </summary>
        public bool IsData4CareMedPlanActive => Config.ViewState.CurrentUiConfig.CareLicense?.IsMedPlanActive ?? false; 

        public bool IsData4CareAmtsActive => Config.ViewState.CurrentUiConfig.CareLicense?.IsAmtsActive ?? false;

        public PopupSettingsApplicationViewModel(PopupSettingsApplication view)
        {
            // Assigned first because several setters below call ChangePopupHeight, which writes
            // View.PopupHeight.
            View = view;
            UiConfig = new UiConfig(Config.ViewState.CurrentUiConfig);
            StartupHouseList = Config.App.StartupHouseList;
            UseElectronicPrescriptionByDefault = Config.App.UseElectronicPrescriptionByDefault;
            UseGalsavanForCreationElectronicPrescription = Config.App.UseGalsavanForCreationElectronicPrescription;
            // Runs after the creation flag, so the stored config value overwrites the false the
            // creation setter may have forced.
            UseElectronicPrescriptionStandAlone = Config.App.UseElectronicPrescriptionStandAlone;
            EPrescriptionsStoragePath = Config.App.EPrescriptionsStoragePath;
            // Starts as valid, so the initial height depends only on stand-alone mode.
            IsValidEPrescriptionsStoragePath = true;
            KeepWindowInBackgroundOnPVSDataTransfer = Config.App.KeepWindowInBackgroundOnPVSDataTransfer;
            // Update settings are editable only in an elevated process, with a local pro database
            // and outside emergency offline mode. The hint text is set only when they are not
            // editable and stays null otherwise.
            EnableUpdateView = ZalvoVel.ApplicationBase.Process.IsElevated && Config.Database.IsProLocal && !Config.App.IsEmergencyOffline;
            EnableUpdateViewText = !EnableUpdateView ? "Für diese Einstellung benötigen Sie Windows Administratorberechtigungen. Starten Sie " +
                (App.IsData4Care ? "data4care" : "data4doc") + " als Administrator." : null;
            IsAutomaticUpdateEnabled = Config.App.IsAutomaticUpdateEnabled;
            AutomaticUpdateInstallTime = Config.App.AutomaticUpdateInstallTime ?? new TimeSpan(17, 0, 0);
            // The folder must be assigned before the temp flag. Example: config folder "" gives
            // folder "", then the flag is true and the folder becomes "temp". If the order were
            // reversed, "temp" would be overwritten with "".
            AutomaticUpdateDownloadFolder = Config.App.AutomaticUpdateDownloadFolder;
            IsAutomaticUpdateDownloadFolderTemp = Config.App.AutomaticUpdateDownloadFolder.IsNullOrEmpty() || Config.App.AutomaticUpdateDownloadFolder.Equals("temp");
            AutomaticUpdateDirectDownload = Config.App.AutomaticUpdateDirectDownload;
            // Without a configured host, the local machine name is used.
            AutomaticUpdateHost = Config.App.AutomaticUpdateHost ?? Environment.MachineName;
        }

        public async Task SaveAutomaticUpdateSettings()
        {
            try
            {
                // A ServiceController for the update service's process name. Reading Status throws
                // if no such service exists, and the catch below handles that.
                ServiceController sc = new ServiceController()
                {
                    ServiceName = UpdateServiceClient.ProcessName
                };

                if (!Singletons.Session.UpdateServiceClient.IsInitialized)
                    Singletons.Session.UpdateServiceClient.Initialize();

                // Automatic Update kann nur gestartet werden, wenn der Service bereits läuft
                if (sc.Status != ServiceControllerStatus.Running && IsAutomaticUpdateEnabled == true)
                {
                    // Start only issues the start request and does not wait, so the connection
                    // checked next may not be open yet. In that case no commands are sent, but the
                    // config below is still written.
                    sc.Start();
                }

                // Commands go out only over an open connection: first the metadata, then the full
                // settings.
                if (Singletons.Session.UpdateServiceClient.Connection.State == System.Data.ConnectionState.Open)
                {
                    //METADATA
                    await Singletons.Session.UpdateServiceClient.SendCommand(
                   new UpdateServiceCommand(UpdateServiceCommandType.DATABASE_META_DATA_CHANGED)
                   {
                       Content = ValbeRia.Json.JSerialize.Serialize(DataLookup.ProMetaData),
                   });

                    //UPDATESETTINGS
                    await Singletons.Session.UpdateServiceClient.SendCommand(
                    new UpdateServiceCommand(UpdateServiceCommandType.SETTINGS_CHANGED)
                    {
                        Content = ValbeRia.Json.JSerialize.Serialize(new UpdateServiceSettings
                        {
                            InstallTime = AutomaticUpdateInstallTime.GetValueOrDefault(),
                            IsEnabled = IsAutomaticUpdateEnabled,
                            AppSystem = App.IsData4Care? GalsavanUpdateSystem.D4C : GalsavanUpdateSystem.D4D, 
                            DownloadFolder = string.Equals(AutomaticUpdateDownloadFolder, "temp", StringComparison.OrdinalIgnoreCase) ? string.Empty : AutomaticUpdateDownloadFolder,
                            DirectDownload = AutomaticUpdateDirectDownload,
                            DatabaseConnectionString = Config.Database.ConnectionString,
                        })
                    });
                }

                // Disable / enable update service
                if (IsAutomaticUpdateEnabled != Config.App.IsAutomaticUpdateEnabled && Singletons.Session.UpdateServiceClient.Connection.State == System.Data.ConnectionState.Open)
                {
                    // The comparison uses Config.App before it is overwritten below, so enable or
                    // disable is sent only on an actual change, and only while connected.
                    await Singletons.Session.UpdateServiceClient.SendCommand(
                       new UpdateServiceCommand(IsAutomaticUpdateEnabled ? UpdateServiceCommandType.ENABLE_SERVICE : UpdateServiceCommandType.DISABLE_SERVICE));
                }

                // Save settings in client
                Config.App.IsAutomaticUpdateEnabled = IsAutomaticUpdateEnabled;
                // The folder is stored as shown, including the "temp" marker, which the
                // constructor reads back as the temp flag being on.
                Config.App.AutomaticUpdateInstallTime = AutomaticUpdateInstallTime;
                Config.App.AutomaticUpdateDownloadFolder = AutomaticUpdateDownloadFolder;
                Config.App.AutomaticUpdateDirectDownload = AutomaticUpdateDirectDownload;
                Config.App.AutomaticUpdateHost = AutomaticUpdateHost;
            }
            catch (Exception ex)
            {
                // Any failure ends up here and is not rethrown. Config writes after the failing
                // step are skipped, so a failed service start leaves every stored setting
                // unchanged.
                Log.Write(LogEntrySeverity.ERROR, LogEntrySource.SERVICE, LogEntryType.SERVICE, "Settings for update-service could not be saved.");
                Log.Exception(LogEntrySeverity.WARN, LogEntrySource.SERVICE, ex);
            }
        }

        private void ChangePopupHeight()
        {
            // Example: stand-alone on with an invalid path gives 520, stand-alone on with a valid
            // path gives 500, and stand-alone off gives 460 whatever the path state.
            if (_UseElectronicPrescriptionStandAlone && !IsValidEPrescriptionsStoragePath)
                View.PopupHeight = 520;
            else if (_UseElectronicPrescriptionStandAlone)
                View.PopupHeight = 500;
            else
                View.PopupHeight = 460;
        }
    }
}
