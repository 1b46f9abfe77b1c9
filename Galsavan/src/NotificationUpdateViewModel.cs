/*
 * Runs the update notification. The install command checks the machine, offline mode and
 * elevation, and estimates disk space from the download size of each component. It then installs
 * the application, the data update and the update service, in that order, on a worker thread. A
 * null version property means that component is skipped, and the same properties feed the
 * generated prompt text. The worker thread writes the progress and indeterminate flags for
 * binding. The remote, disk-space, elevation, completion and error outcomes each end in
 * DialogFooter, which lets the view close again and shows the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using ObnoNix.Models;
using GalsavanData.Update;
using ZalvoVel;
using ZalvoVel.IO;
using ZalvoVel.IO.FileSystem;
using static ZalvoVel.ApplicationBase;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;
using ZalvoVel.UI.Extended.Controls;
using ValbeRia;
using ValbeRia.Logging;

namespace Galsavan
{
    public sealed class NotificationUpdateViewModel : ViewModelBase
    {
        #region Constants

        public const String HaevgUrlKey = "haevg.url";
        public const String HaevgSystemOidKey = "haevg.systemOid";

        #endregion

        #region Public properties

        /// <summary>
        /// The notification control this model drives; the install command blocks its closing and
        /// DialogFooter changes its state and status.
        /// </summary>
        public NotificationUpdate View { get; private set; }

        public NotificationUpdateViewModel(NotificationUpdate view)
        {
            View = view;
        }

        #endregion

        #region Dependency properties

        private NotificationUpdatePage _Page;
        private Version _VersionGalsavan;
        private String _VersionPro;
        private Version _VersionUpdateService;

        private Boolean _IsGalsavanIndeterminate;
        private Boolean _IsProIndeterminate;
        private Boolean _IsUpdateServiceIndeterminate;
        private Double _ProgressGalsavan;
        private Double _ProgressPro;
        private Double _ProgressUpdateService;
        private Int64 _RequiredDiskSpace;

        #endregion

        #region Commands

        public Command InstallCommand
        {
            get { return RegisterCommand(() => InstallCommand, () => { return new Command(InstallCommand_Execute); }); }
        }

        #endregion

        #region Dependency property accessors

        public NotificationUpdatePage Page
        {
            get { return _Page; }
            set { Set(ref _Page, value); }
        }

        /// <summary>
        /// Each version setter also raises a change for PageReadyText so the bound prompt is
        /// rebuilt whenever a component's version changes.
        /// </summary>
        public Version VersionGalsavan
        {
            get { return _VersionGalsavan; }
            set { Set(ref _VersionGalsavan, value); RaisePropertyChanged(nameof(PageReadyText)); }
        }

        public String VersionPro
        {
            get { return _VersionPro; }
            set { Set(ref _VersionPro, value); RaisePropertyChanged(nameof(PageReadyText)); }
        }

        public Version VersionUpdateService
        {
            get { return _VersionUpdateService; }
            set { Set(ref _VersionUpdateService, value); RaisePropertyChanged(nameof(PageReadyText)); }
        }

        public Boolean IsGalsavanIndeterminate
        {
            get { return _IsGalsavanIndeterminate; }
            set { Set(ref _IsGalsavanIndeterminate, value); }
        }

        public Boolean IsProIndeterminate
        {
            get { return _IsProIndeterminate; }
            set { Set(ref _IsProIndeterminate, value); }
        }

        public Boolean IsUpdateServiceIndeterminate
        {
            get { return _IsUpdateServiceIndeterminate; }
            set { Set(ref _IsUpdateServiceIndeterminate, value); }
        }

        public Double ProgressGalsavan
        {
            get { return _ProgressGalsavan; }
            set { Set(ref _ProgressGalsavan, value); }
        }

        public Double ProgressPro
        {
            get { return _ProgressPro; }
            set { Set(ref _ProgressPro, value); }
        }

        public Double ProgressUpdateService
        {
            get { return _ProgressUpdateService; }
            set { Set(ref _ProgressUpdateService, value); }
        }

        public Int64 RequiredDiskSpace
        {
            get { return _RequiredDiskSpace; }
            set { Set(ref _RequiredDiskSpace, value); }
        }

        public IEnumerable<Inline> PageReadyText
        {
            get
            {
                yield return new Run("Ein Update ist verfügbar. Klicken Sie auf 'Installieren', um ");

                // Combinations are tested from three components down to one, so each else-if is
                // reached only when every larger combination has already failed.
                if (VersionGalsavan != null && VersionPro != null && VersionUpdateService != null)
                {
                    yield return new Run(App.ProductName + " " + VersionGalsavan.ToString(3) + " und das Datenupdate, sowie den Update-Service " + VersionUpdateService.ToString(3));
                }
                else if (VersionGalsavan != null && VersionPro != null)
                {
                    yield return new Run(App.ProductName + " " + VersionGalsavan.ToString(3) + " und das Datenupdate");
                }
                else if (VersionGalsavan != null && VersionUpdateService != null)
                {
                    yield return new Run(App.ProductName + " " + VersionGalsavan.ToString(3) + " und den Update-Service " + VersionUpdateService.ToString(3));
                }
                else if (VersionPro != null && VersionUpdateService != null)
                {
                    yield return new Run("das Datenupdate und den Update-Service " + VersionUpdateService.ToString(3));
                }
                else if (VersionGalsavan != null)
                {
                    yield return new Run(App.ProductName + " " + VersionGalsavan.ToString(3));
                }
                else if (VersionPro != null)
                {
                    yield return new Run("das Datenupdate");
                }
                else if (VersionUpdateService != null)
                {
                    yield return new Run("den Update-Service " + VersionUpdateService.ToString(3));
                }

                yield return new Run(" zu installieren.");
            }
        }

        #endregion

        #region Command invocation

        /// <summary>
        /// Validates the environment on the calling thread, switches the page to Downloading, runs
        /// the disk and location checks, then hands the installs to a worker thread. Early returns
        /// before the page switch leave the notification as it was.
        /// </summary>
        private void InstallCommand_Execute()
        {
            Log.Write(LogEntrySeverity.None, LogEntrySource.Application, LogEntryType.Initialization, "User has started the update process.");

            // Updates auf einem anderen Computer können nicht ausgeführt werden.
            if (!CanLaunchUpdate())
            {
                Dialog.Warning("Update nicht möglich", App.ProductName + " ist auf einem anderen Computer installiert. Bitte melden Sie sich auf diesem Computer an, um das Update zu installieren.");
                return;
            }

            // Administratorrechte abfragen.
            if (!UpdateInstallation.RequestElevationMode(false))
            {
                // When the elevation request returns false, the command ends without a dialog and
                // without changing the page.
                return;
            }

            // Im Emergency-Offline-Modus keine Updates ausliefern.
            if (Config.App.IsEmergencyOffline)
            {
                if (Dialog.Confirmation("Update installieren?",
                    App.ProductName + " befindet sich im Offline-Modus. Bitte nutzen Sie daher das " +
                    "manuelle Update zur Installation.\r\n\r\nDurch klicken auf \"Ja, fortfahren\" wird " +
                    "der Dialog für die manuelle Installation geöffnet.", "Ja, fortfahren", "Nein, abbrechen", true))
                {
                    // The manual update popup is opened only on confirmation; the return below
                    // ends the command whichever answer is given.
                    new PopupManuelSoftwareUpdate(null, null, null).Show();
                }

                return;
            }

            // Updateprozess starten.

            Page = NotificationUpdatePage.Downloading;
            // Closing stays blocked from here on; every later outcome reaches DialogFooter, which
            // sets CanClose back to true.
            View.CanClose = false;

            // A skipped component gets size 0. The progress callbacks then set the indeterminate
            // flag instead of dividing by this size.
            Int64 downloadSizeGalsavan = (VersionGalsavan == null) ? 0 : GalsavanUpdate.GetDownloadSize(App.IsData4Care ? GalsavanUpdateSystem.Data4Care : GalsavanUpdateSystem.Galsavan, Config.Update.UpdateBranch);
            Int64 downloadSizePro = (VersionPro == null) ? 0 : GalsavanUpdate.GetDownloadSize(GalsavanUpdateSystem.Pro, Config.Update.UpdateBranch);
            Int64 downloadSizeUpdateService = (VersionUpdateService == null) ? 0 : GalsavanUpdate.GetDownloadSize(GalsavanUpdateSystem.UpdateService, Config.Update.UpdateBranch);

            // The application and service sizes are weighted by four, and the largest of the three
            // values gets a 50% margin. Example: 100 MB application, 300 MB data and 10 MB service
            // give max(400, 300, 40) = 400, so 600 MB is required.
            RequiredDiskSpace = new[] { downloadSizeGalsavan * 4, downloadSizePro, downloadSizeUpdateService * 4 }.Max();
            RequiredDiskSpace = (Int64)(RequiredDiskSpace * 1.5);

            // Das Update kann nur auf dem Server installiert werden, wenn sich GalsavanPro lokal befindet und im lokalen Modus ausgeführt wird.
            if (VersionPro != null && (!Config.Database.IsProLocal || Storage.Paths.IsApplicationRootUncPath()))
            {
                // These checks run after the page switch, so a failure replaces the Downloading
                // page with the matching error page.
                Page = NotificationUpdatePage.ErrorRemote;
                DialogFooter(false);
                return;
            }

            // Prüfen, ob genug freier Speicherplatz für das Update vorhanden ist.
            if (DirectoryEx.GetFreeDiskSpace(Storage.Paths.ApplicationDirectory) < RequiredDiskSpace)
            {
                Page = NotificationUpdatePage.ErrorDiskSpace;
                DialogFooter(false);
                return;
            }

            // Das Update kann nur mit Administratorrechten (UAC-Rechte) installiert werden.
            if (VersionPro != null && !Process.IsElevated)
            {
                Page = NotificationUpdatePage.ErrorUac;
                DialogFooter(true);
                return;
            }

            // Read on the calling thread before the worker starts; only the update service
            // installer uses this path.
            String applicationRootPath = GalsavanUpdate.GetInstallationPathFromRegistry();

            // Update install thread.
            ThreadFactory.StartThread(() =>
            {
                // Components install one after another. An exception stops the lambda, so later
                // components do not run, and the error handler below takes over.
                if (VersionGalsavan != null)
                {
                    Action displayWaiting = () => IsGalsavanIndeterminate = true;

                    UpdateInstallation.InstallGalsavan((long bytes, Int64 totalBytes) =>
                    {
                        if (downloadSizeGalsavan == 0)
                        {
                            IsGalsavanIndeterminate = true;
                        }
                        else
                        {
                            // Percentage of the precomputed size; example: 50 MB received of 200
                            // MB gives 50 * 100 / 200 = 25.
                            ProgressGalsavan = (Double)totalBytes * 100 / downloadSizeGalsavan;
                        }
                    }, displayWaiting, VersionGalsavan, null);
                    // After the install call returns, the bar leaves the waiting state and shows
                    // complete.
                    IsGalsavanIndeterminate = false;
                    ProgressGalsavan = 100;
                }

                // The finally block calls LockApplication(false) even when the data install throws
                // or is skipped, before the update service step.
                try
                {
                    if (VersionPro != null)
                    {
                        Action displayWaiting = () => IsProIndeterminate = true;

                        UpdateInstallation.InstallPro((long bytes, Int64 totalBytes) =>
                        {
                            if (downloadSizePro == 0)
                            {
                                IsProIndeterminate = true;
                            }
                            else
                            {
                                ProgressPro = (Double)totalBytes * 100 / downloadSizePro;
                            }
                        }, displayWaiting, VersionPro, null, null);

                        // Blocks until the data install has finished, so 100% is reported only
                        // afterwards.
                        UpdateInstallation.WaitPro();
                        IsProIndeterminate = false;
                        ProgressPro = 100;
                    }
                }
                finally
                {
                    UpdateInstallation.LockApplication(false);
                }

                if (VersionUpdateService != null)
                {
                    Action displayWaiting = () => IsUpdateServiceIndeterminate = true;

                    UpdateServiceInstaller updateServiceInstaller = new UpdateServiceInstaller(applicationRootPath, UpdateServiceClient.ProcessName);

                    updateServiceInstaller.DownloadProgressCallback = (long bytes, Int64 totalBytes) =>
                    {
                        if (downloadSizeUpdateService == 0)
                        {
                            IsUpdateServiceIndeterminate = true;
                        }
                        else
                        {
                            ProgressUpdateService = (Double)totalBytes * 100 / downloadSizeUpdateService;
                        }
                    };
                    // Once the download ends, the bar switches to waiting while the installer
                    // keeps working.
                    updateServiceInstaller.DownloadCompleteCallback = displayWaiting;
                    updateServiceInstaller.Install(VersionUpdateService.ToString(), Config.Update.UpdateBranch, null);
                    IsUpdateServiceIndeterminate = false;
                    ProgressUpdateService = 100;
                }

                // Reached only after every selected component has installed without an exception.
                Page = NotificationUpdatePage.Done;
                DialogFooter(true);

                // Falls ein Datenupdate vorhanden war, starten wir das aktuelle Exe vom Netzwerk aus.
                if (VersionPro != null)
                {
                    // After a data update, the main window resets ForceInstall to 0 before it runs
                    // the restart command through its Dispatch.
                    Singletons.Views.MainWindow.Dispatch(() =>
                    {
                        Config.Install.ForceInstall = 0;
                        Singletons.ViewModels.MainWindow.RestartCommand.Execute(false);
                    });
                }

                // VersionGalsavan is null when only data or service updates ran, leaving the
                // version part of this message empty.
                Log.Write(LogEntrySeverity.None, LogEntrySource.Application, LogEntryType.Initialization,
                    String.Format("{0} {1} update completed.", App.ProductName, VersionGalsavan));
            }, ex =>
            {
                // Receives the exception from the worker lambda and shows the error page with an
                // error-status footer.
                Page = NotificationUpdatePage.Error;
                DialogFooter(false);
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Application, LogEntryType.Initialization, "Exception caught during update.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Application, ex);
            });
        }

        /// <summary>
        /// Returns true only if the ProLocal option is on and the application root parses as an
        /// absolute URI that is either not UNC or a UNC path that IsPathLocal accepts.
        /// </summary>
        private Boolean CanLaunchUpdate()
        {
            // Option "ProLocal" muss aktiviert sein.
            if (!Config.Database.IsProLocal)
            {
                return false;
            }

            // Pfad muss lokal sein.
            Uri uri;
            try
            {
                // A relative or malformed root path throws UriFormatException here and yields
                // false.
                uri = new Uri(Storage.Paths.ApplicationRootDirectory, UriKind.Absolute);
            }
            catch (UriFormatException)
            {
                return false;
            }

            // Drive-letter paths pass straight through; UNC paths pass only when IsPathLocal
            // reports them as local.
            if (uri.IsUnc && !UpdateInstallation.IsPathLocal(uri))
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Methods

        private void IndeterminateGalsavan()
        {
            IsGalsavanIndeterminate = true;
        }

        private void IndeterminatePro()
        {
            IsProIndeterminate = true;
        }

        private void IndeterminateUpdateService()
        {
            IsUpdateServiceIndeterminate = true;
        }

        /// <summary>
        /// Called from both the UI and the worker thread, so the view changes are made through
        /// View.Dispatch. It re-enables closing, sets the status from the flag, marks the item
        /// unread and shows the notification.
        /// </summary>
        private void DialogFooter(Boolean success)
        {
            View.Dispatch(() =>
            {
                View.CanClose = true;
                View.Status = success ? NotificationItemStatus.Success : NotificationItemStatus.Error;
                View.MarkRead(false);
                View.ShowNotification();
            });
        }

        #endregion
    }
}
