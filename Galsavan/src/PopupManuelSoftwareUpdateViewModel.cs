/*
 * Runs a popup that installs software updates from files the user assigns. Setting a version
 * property adds one InstallationItem to Items for that update system, and each item carries its
 * own install closure. In emergency mode the constructor adds a main-application item and a Pro
 * data item up front instead. The install command checks the selected items, then runs their
 * closures on a background thread in InstallOrderId order. It reports overall success to the view
 * on its UI thread and restarts the main window when VersionPro is set.
 */
using System.Linq;
using ObnoNix.Models;
using GalsavanData.Update;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.IO.FileSystem;
using ZalvoVel.Mathematics;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ZalvoVel.UI.Converters;
using ZalvoVel.UI.Extended.Controls;
using ValbeRia.Logging;
using Thread = ZalvoVel.Threading.ThreadFactory;

namespace Galsavan
{
    /// <summary>
    /// Items is the state shared by all members: the version setters and the constructor add to it,
    /// the view shows it, and InstallCommand_Excecute reads each item's selection, file path and
    /// status from it.
    /// </summary>
    public sealed class PopupManuelSoftwareUpdateViewModel : ViewModelBase
    {
        #region Fields

        private System.Collections.ObjectModel.ObservableCollection<InstallationItem> _Items;
        private System.Version _VersionGalsavan;

        #endregion

        #region Properties

        #region View Properties

        public PopupManuelSoftwareUpdate View { get; private set; }

        public ZalvoVel.UI.Command CloseCommand => RegisterCommand<Command>(() => CloseCommand, () => new Command(CloseCommand_Excecute));

        public ZalvoVel.UI.Command InstallCommand => RegisterCommand<Command>(() => InstallCommand, () => new Command(InstallCommand_Excecute));

        public System.Collections.ObjectModel.ObservableCollection<InstallationItem> Items
        {
            get => _Items;
            set => Set(ref _Items, value);
        }

        /// <summary>
        /// Setting a non-null version adds the main-application item unless one already exists.
        /// </summary>
        public System.Version VersionGalsavan
        {
            get => _VersionGalsavan;
            set
            {
                Set(ref _VersionGalsavan, value);
                // Data4Care and Data4Doc share one slot. If either is already present, for example
                // the emergency item added by the constructor, nothing is added; otherwise
                // App.IsData4Care picks the variant.
                if (_VersionGalsavan != null)
                    if (Items.Any(i => i.System.EqualsAny(GalsavanUpdateSystem.Data4Care, GalsavanUpdateSystem.Data4Doc)) == false)
                        AddInstallationItem(App.IsData4Care ? GalsavanUpdateSystem.Data4Care : GalsavanUpdateSystem.Data4Doc);
            }
        }

        private string _VersionPro;
        public string VersionPro
        {
            get => _VersionPro;
            set
            {
                Set(ref _VersionPro, value);
                // Null and empty strings add nothing, and an existing Pro item, such as the
                // emergency one, blocks a second.
                if (_VersionPro.IsNullOrEmpty() == false)
                    if (Items.Any(i => i.System == GalsavanUpdateSystem.Pro) == false)
                        AddInstallationItem(GalsavanUpdateSystem.Pro);
            }
        }

        private System.Version _VersionUpdateService;
        public System.Version VersionUpdateService
        {
            get => _VersionUpdateService;
            set
            {
                Set(ref _VersionUpdateService, value);
                // Unlike the other two setters, this one does not look for an existing item, so
                // each non-null assignment adds another update-service item.
                if (_VersionUpdateService != null)
                    AddInstallationItem(GalsavanUpdateSystem.UpdateService);
            }
        }

        private InstallationStatus _OverallInstallationStatus;
        public InstallationStatus OverallInstallationStatus
        {
            get => _OverallInstallationStatus;
            set => Set(ref _OverallInstallationStatus, value);
        }

        private string _InformationMessage;
        public string InformationMessage
        {
            get => _InformationMessage;
            set => Set(ref _InformationMessage, value);
        }

        #endregion

        #region Other Properties

        /// <summary>
        /// Read from configuration on every access; the constructor reads it once, so a later
        /// change adds no emergency items.
        /// </summary>
        public bool IsEmergency => Config.App.IsEmergency;

        #endregion

        #endregion

        #region Constructors

        public PopupManuelSoftwareUpdateViewModel(PopupManuelSoftwareUpdate view)
        {
            View = view;
            // Items must exist before any version setter runs, because those setters call
            // Items.Any on it.
            Items = new System.Collections.ObjectModel.ObservableCollection<InstallationItem>();

            // Manueller Notfall-Update
            if (IsEmergency)
            {
                // The emergency item has no DownloadUrl and is marked IsDownloaded, so its file
                // comes only from FilePath, which InstallCommand_Excecute requires to be non-empty
                // for selected items. IsSelected is not set here, unlike in AddInstallationItem.
                InstallationItem galsavanInstallation = new InstallationItem();
                galsavanInstallation.InstallOrderId = 1;
                galsavanInstallation.Description = App.ProductName ?? "";
                galsavanInstallation.System = GalsavanUpdateSystem.Data4Doc;
                galsavanInstallation.IsDownloaded = true;
                // Reads VersionGalsavan when the closure runs, not when it is created, so a
                // version set later is still used.
                galsavanInstallation.InstallAction = () =>
                {
                    galsavanInstallation.Status = InstallationStatus.Installing;
                    try
                    {
                        // VersionGalsavan may still be null here if the user never set it; it is
                        // passed unchanged to the installer.
                        UpdateInstallation.InstallGalsavan(null, null, VersionGalsavan, galsavanInstallation.FilePath);
                        galsavanInstallation.Status = InstallationStatus.Finished;
                    }
                    catch (System.Exception ex)
                    {
                        galsavanInstallation.Status = InstallationStatus.Error;
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.View, LogEntryType.Operation, "Exception caught during update.");
                        Log.Exception(LogEntrySeverity.Error, LogEntrySource.View, ex);
                    }
                };
                Items.Add(galsavanInstallation);

                InstallationItem proInstallation = new InstallationItem();
                proInstallation.InstallOrderId = 2;
                proInstallation.Description = "Datenupdate (Pro)";
                proInstallation.System = GalsavanUpdateSystem.Pro;
                proInstallation.IsDownloaded = true;
                proInstallation.InstallAction = () =>
                {
                    // The checks run in order and the first failure decides the status: remote
                    // database or UNC application root gives ErrorRemote, then disk space, then
                    // elevation. Any failure returns before Installing is set, and nothing is
                    // installed.
                    if (Config.Database.IsProLocal == false || Storage.Paths.IsApplicationRootUncPath())
                    {
                        proInstallation.Status = InstallationStatus.ErrorRemote;
                        return;
                    }
                    // The free space must be at least one and a half times the file size; for a
                    // 200 MB file that is 300 MB.
                    if (DirectoryEx.GetFreeDiskSpace(Storage.Paths.ApplicationDirectory) < proInstallation.FileSize * 1.5)
                    {
                        proInstallation.Status = InstallationStatus.ErrorDiskspace;
                        return;
                    }
                    if (ZalvoVel.ApplicationBase.Process.IsElevated == false)
                    {
                        proInstallation.Status = InstallationStatus.ErrorUac;
                        return;
                    }

                    proInstallation.Status = InstallationStatus.Installing;

                    try
                    {
                        UpdateInstallation.InstallPro(null, null, VersionPro, proInstallation.FilePath, null);
                        // WaitPro follows InstallPro, so Finished is set only after the wait
                        // returns.
                        UpdateInstallation.WaitPro();

                        proInstallation.Status = InstallationStatus.Finished;
                    }
                    catch (System.Exception ex)
                    {
                        proInstallation.Status = InstallationStatus.Error;
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.View, LogEntryType.Operation, "Exception caught during update.");
                        Log.Exception(LogEntrySeverity.Error, LogEntrySource.View, ex);
                        UpdateInstallation.LockApplication(false);
                    }
                    finally
                    {
                        UpdateInstallation.LockApplication(false);
                    }
                };
                Items.Add(proInstallation);
            }
        }

        #endregion

        #region Methods

        #region System

        /// <summary>
        /// Builds one InstallationItem for the given system and appends it to Items. Display text,
        /// download URL, required space and install closure all derive from the system, the
        /// configured update branch and the matching version property.
        /// </summary>
        private void AddInstallationItem(GalsavanUpdateSystem updateSystem)
        {
            // The size is fetched before the switch, so it is looked up even for Loader, which
            // then throws.
            long downloadSize = GalsavanUpdate.GetDownloadSize(updateSystem, Config.Update.UpdateBranch);
            // Example: a size the converter renders as 120 MB gives the text "Die Downloadgröße
            // beträgt 120 MB.".
            string downloadSizeInformation = "Die Downloadgröße beträgt " + new ByteSizeConverter(ByteSizeUnit.Megabyte).Convert(downloadSize) + ".";
            switch (updateSystem)
            {
                case GalsavanUpdateSystem.Data4Doc:
                case GalsavanUpdateSystem.Data4Care:
                    InstallationItem galsavanInstallation = new InstallationItem();
                    galsavanInstallation.IsSelected = true;
                    galsavanInstallation.InstallOrderId = 1;
                    // VersionGalsavan is non-null here because only its setter calls this case;
                    // ToString(3) shows major.minor.build.
                    galsavanInstallation.Description = App.ProductName + " " + VersionGalsavan.ToString(3);
                    galsavanInstallation.System = updateSystem;
                    // The URL uses the full ToString of the version, while the description above
                    // shows only three parts.
                    galsavanInstallation.DownloadUrl = GalsavanUpdate.GetDownloadUrl(updateSystem, Config.Update.UpdateBranch, VersionGalsavan.ToString());
                    galsavanInstallation.UpdateInformation = downloadSizeInformation;
                    // The main application reserves four times its download size; a 100 MB
                    // download needs 400 MB.
                    galsavanInstallation.RequieredDiskSpace = downloadSize * 4;
                    galsavanInstallation.InstallAction = () =>
                    {
                        galsavanInstallation.Status = InstallationStatus.Installing;
                        try
                        {
                            UpdateInstallation.InstallGalsavan(null, null, VersionGalsavan, galsavanInstallation.FilePath);
                            galsavanInstallation.Status = InstallationStatus.Finished;
                        }
                        catch (System.Exception ex)
                        {
                            galsavanInstallation.Status = InstallationStatus.Error;
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.View, LogEntryType.Operation, "Exception caught during update.");
                            Log.Exception(LogEntrySeverity.Error, LogEntrySource.View, ex);
                        }
                    };
                    Items.Add(galsavanInstallation);
                    break;
                case GalsavanUpdateSystem.Pro:
                    InstallationItem proInstallation = new InstallationItem();
                    proInstallation.IsSelected = true;
                    proInstallation.InstallOrderId = 2;
                    proInstallation.Description = "Datenupdate";
                    proInstallation.System = updateSystem;
                    // The Pro URL is keyed by GetProCacheKey of the VersionPro string, not by the
                    // string itself.
                    proInstallation.DownloadUrl = GalsavanUpdate.GetDownloadUrl(updateSystem, Config.Update.UpdateBranch, UpdateInstallation.GetProCacheKey(VersionPro));
                    proInstallation.UpdateInformation = downloadSizeInformation;
                    // Unlike the main application, Pro records only its download size as required
                    // space.
                    proInstallation.RequieredDiskSpace = downloadSize;
                    proInstallation.InstallAction = () =>
                    {
                        if (Config.Database.IsProLocal == false || Storage.Paths.IsApplicationRootUncPath())
                        {
                            proInstallation.Status = InstallationStatus.ErrorRemote;
                            return;
                        }
                        // This check uses the captured downloadSize, whereas the emergency item
                        // uses FileSize. A 200 MB download needs 300 MB free in the application
                        // directory.
                        if (DirectoryEx.GetFreeDiskSpace(Storage.Paths.ApplicationDirectory) < downloadSize * 1.5)
                        {
                            proInstallation.Status = InstallationStatus.ErrorDiskspace;
                            return;
                        }
                        if (ZalvoVel.ApplicationBase.Process.IsElevated == false)
                        {
                            proInstallation.Status = InstallationStatus.ErrorUac;
                            return;
                        }

                        proInstallation.Status = InstallationStatus.Installing;

                        try
                        {
                            UpdateInstallation.InstallPro(null, null, VersionPro, proInstallation.FilePath, null);
                            UpdateInstallation.WaitPro();

                            proInstallation.Status = InstallationStatus.Finished;
                        }
                        catch (System.Exception ex)
                        {
                            proInstallation.Status = InstallationStatus.Error;
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.View, LogEntryType.Operation, "Exception caught during update.");
                            Log.Exception(LogEntrySeverity.Error, LogEntrySource.View, ex);
                            UpdateInstallation.LockApplication(false);
                        }
                        finally
                        {
                            UpdateInstallation.LockApplication(false);
                        }
                    };
                    Items.Add(proInstallation);
                    break;
                // No setter in this class passes Loader.
                case GalsavanUpdateSystem.Loader:
                    throw new System.NotSupportedException();
                case GalsavanUpdateSystem.UpdateService:

                    InstallationItem updateServiceInstallation = new InstallationItem();
                    updateServiceInstallation.IsSelected = true;
                    // Order 3 makes the update service install after the main application (1) and
                    // Pro (2).
                    updateServiceInstallation.InstallOrderId = 3;
                    updateServiceInstallation.Description = "Update-Service";
                    updateServiceInstallation.System = updateSystem;
                    updateServiceInstallation.DownloadUrl = GalsavanUpdate.GetDownloadUrl(updateSystem, Config.Update.UpdateBranch, VersionUpdateService.ToString());
                    updateServiceInstallation.UpdateInformation = downloadSizeInformation;
                    updateServiceInstallation.RequieredDiskSpace = downloadSize;
                    updateServiceInstallation.InstallAction = () =>
                    {
                        // Elevation is the only check for the update service; there are no
                        // location or disk-space checks.
                        if (ZalvoVel.ApplicationBase.Process.IsElevated == false)
                        {
                            updateServiceInstallation.Status = InstallationStatus.ErrorUac;
                            return;
                        }

                        updateServiceInstallation.Status = InstallationStatus.Installing;

                        try
                        {
                            // Finished is set on success, so a selected update-service item
                            // counts toward FinishInstallation reporting overall success.
                            new UpdateServiceInstaller(GalsavanUpdate.GetInstallationPathFromRegistry(), UpdateServiceClient.ProcessName)
                                .Install(VersionUpdateService.ToString(), Config.Update.UpdateBranch, updateServiceInstallation.FilePath);
                            updateServiceInstallation.Status = InstallationStatus.Finished;
                        }
                        catch (System.Exception ex)
                        {
                            updateServiceInstallation.Status = InstallationStatus.Error;
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.View, LogEntryType.Operation, "Exception caught during update.");
                            Log.Exception(LogEntrySeverity.Error, LogEntrySource.View, ex);
                        }
                    };
                    Items.Add(updateServiceInstallation);
                    break;
            }
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Sets the overall status on the view's UI thread through View.ViewModel. This is needed
        /// because InstallCommand_Excecute calls it from a background thread.
        /// </summary>
        private void FinishInstallation(bool success)
        {
            View.Dispatch(() =>
            {
                if (success)
                {
                    View.ViewModel.OverallInstallationStatus = InstallationStatus.Finished;
                }
                else
                {
                    // A failed run returns the status to None, not Error; per-item errors stay on
                    // each item's Status.
                    View.ViewModel.OverallInstallationStatus = InstallationStatus.None;
                }
            });
        }

        #endregion

        #region Excecuters

        private void CloseCommand_Excecute()
        {
            View.Close();
        }

        /// <summary>
        /// Validates the selection, marks the selected items as waiting, then installs them off the
        /// UI thread.
        /// </summary>
        private void InstallCommand_Excecute()
        {
            // A selected item without a file stops the command before anything changes.
            if (Items.Where(item => item.IsSelected).Any(x => x.FilePath.IsNullOrEmpty()))
            {
                InformationMessage = "Es wurde nicht allen Updates die entsprechende Datei zugeordnet. Bitte prüfen!";
                return;
            }
            // With nothing selected, the same message is shown and nothing is started.
            if (Items?.Where(item => item.IsSelected).Count() == 0)
            {
                InformationMessage = "Es wurde nicht allen Updates die entsprechende Datei zugeordnet. Bitte prüfen!";
                return;
            }

            InformationMessage = null;
            // The overall and per-item statuses are set here, on the calling thread, before the
            // background work starts.
            OverallInstallationStatus = InstallationStatus.Installing;

            Items.Where(item => item.IsSelected).ForEach(x => x.Status = InstallationStatus.WaitForInstallation);

            Thread.StartThread(() =>
            {
                // Each install closure catches its own exceptions, so a failing item does not stop
                // later ones. Ordering by InstallOrderId runs the main application, then Pro, then
                // the update service.
                foreach (InstallationItem item in Items.Where(item => item.IsSelected).OrderBy(x => x.InstallOrderId))
                    item.InstallAction();

                // Success means every selected item ended as Finished. For example, one Finished
                // item and one ErrorUac item give false, and OverallInstallationStatus becomes
                // None.
                FinishInstallation(!Items.Where(item => item.IsSelected).Any(item => item.Status != InstallationStatus.Finished));

                // The restart depends only on VersionPro being non-null, not on success or on
                // whether the Pro item was selected.
                if (VersionPro != null)
                {
                    Singletons.Views.MainWindow.Dispatch(() =>
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.View, LogEntryType.Operation, "Force restart after update.");
                        // ForceInstall is reset to 0 just before the restart command runs on the
                        // main window's UI thread.
                        Config.Install.ForceInstall = 0;
                        Singletons.ViewModels.MainWindow.RestartCommand.Execute(false);
                    });
                }
            },
            ex =>
            {
                // The second delegate, which takes an exception, reports failure and logs it.
                FinishInstallation(false);
                Log.Write(LogEntrySeverity.Error, LogEntrySource.View, LogEntryType.Operation, "Exception caught during update.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.View, ex);
            });
        }

        #endregion

        #endregion
    }
}
