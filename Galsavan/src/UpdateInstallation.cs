/*
 * Installs application updates in place. The client path unpacks a release archive into a
 * versioned app folder under the application root, writes that folder's name to a selection file
 * and refreshes the other root-level folders and files. The Pro path replaces a Windows service
 * installation while keeping its custom database and service.conf: it locks the UI through
 * LockApplication, stops the service, backs up both files, removes the service with MSW, copies
 * the new files in, restores the backups, then registers and starts the service again through
 * MSW.exe. RequestElevationMode comes first: a non-elevated process relaunches itself with the
 * runas verb and exits. WaitPro checks the data service connection until it reports Ready or the
 * configured timeout passes.
 */
namespace Galsavan
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using GalsavanData.DataService;
    using GalsavanData.Update;
    using ZalvoVel;
    using ZalvoVel.Cryptography;
    using ZalvoVel.Extensions;
    using ZalvoVel.IO;
    using ZalvoVel.IO.FileSystem;
    using ZalvoVel.Threading;
    using ValbeRia.Logging;
    using Process = System.Diagnostics.Process;

    /// <summary>
    /// Provides methods for in-app update installation.
    /// </summary>
    internal static class UpdateInstallation
    {
        /// <summary>
        /// Requests the application to restart with elevated privileges.
        /// </summary>
        /// <param name="manuelUpdate">
        /// True if the update has not been initiated by the program.
        /// False if the update has been initiated by the program.
        /// </param>
        /// <returns>True if the elevation request was granted, otherwise false.</returns>
        public static bool RequestElevationMode(bool manuelUpdate = false)
        {
            // Only a non-elevated process asks and relaunches. An elevated process skips straight
            // to returning true, so a caller can call this before every install without checking
            // elevation first.
            if (!ZalvoVel.ApplicationBase.Process.IsElevated)
            {
                // The German confirmation says the program will restart and needs administrator
                // rights. When manuelUpdate is false, it adds a note asking the user to close all
                // network clients first. Answering no logs the cancellation and returns false;
                // nothing is started.
                if (!Dialog.Confirmation(
                        "Update installieren?",
                        $"Sind Sie sicher das Sie fortfahren möchten?{Environment.NewLine}{Environment.NewLine}Durch klicken auf \"Ja, fortfahren\" wird {App.ProductName} neu gestartet. Für die Durchführung des Updates benötigen Sie Administratorberechtigungen." +
                        (!manuelUpdate ? $"{Environment.NewLine}{Environment.NewLine}Hinweis:{Environment.NewLine}Bitte stellen Sie sicher, dass Sie alle {App.ProductName} Netzwerkclients schließen, bevor Sie das Update durchführen, um Datenverluste oder andere Fehler zu vermeiden." : string.Empty),
                        "Ja, fortfahren",
                        "Nein, abbrechen",
                        true))
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Install update request was cancelled by the user.");

                    return false;
                }

                // The relaunch target is taken from the application root after
                // GetLocalPathFromUnc. If the root is a UNC share on this machine, it becomes the
                // share's local folder. For example, \\thispc\tools\prog with share tools at
                // D:\tools becomes D:\tools\prog\<ProductName>.exe. Any other path is used
                // unchanged.
                string executablePath = Path.Combine(GetLocalPathFromUnc(Storage.ApplicationRootDirectory()), $"{App.ProductName}.exe");

                try
                {
                    // ShellExecute with the runas verb raises the elevation prompt. -restart is
                    // always passed. -simulatedataupdate is added only while data update
                    // simulation is on, so the new instance keeps that mode. A refused prompt
                    // arrives as the Win32Exception handled below.
                    _ = Process.Start(new ProcessStartInfo(
                            executablePath,
                            $"-restart{(App.IsDataUpdateSimulationEnabled ? " -simulatedataupdate" : string.Empty)}")
                        {
                            UseShellExecute = true,
                            Verb = "runas"
                        });

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Elevate mode granted.");
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Restart with elevated mode.");

                    // The current instance ends as soon as the elevated copy has been started. A
                    // non-elevated caller therefore never sees true on success; the update
                    // continues in the new process.
                    Environment.Exit(0);
                }
                catch (Win32Exception ex)
                {
                    // Only Win32Exception is caught here. Other exceptions from Process.Start
                    // propagate to the caller.
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, "No elevated mode granted. Failed to install update.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    Dialog.Error("Administratorberechtigungen wurden nicht erteilt, das Update wird hiermit abgebrochen.");

                    return false;
                }
            }

            // Reached only when the process is already elevated.
            return true;
        }

        /// <summary>
        /// Installs the client update.
        /// </summary>
        /// <param name="downloadProgressCallback">The callback method for the download progress.</param>
        /// <param name="downloadCompleteCallback">The callback method for the download completion.</param>
        /// <param name="versionGalsavan">The version of GALSAVAN to install.</param>
        /// <param name="downloadFilePath">The path to the zip file. Will be downloaded if omitted.</param>
        public static void InstallGalsavan(
            TransferCallback downloadProgressCallback,
            Action downloadCompleteCallback,
            Version versionGalsavan,
            string downloadFilePath = null)
        {
            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Initializing {App.ProductName} {versionGalsavan} update.");

            // These locals are assigned after the local functions below are declared, and each
            // function reads some of them. A function may only run after its values are set:
            // tempDirectory is set in the download branch, downloadPath before extraction, and
            // appDirectory once the version is known.
            string appDirectory;
            string downloadPath;
            string zipFileName;
            string tempDirectory;

            /* Write new files/directories */
            void WriteApplicationFiles()
            {
                // Builds the versioned app folder in a fixed order: create the folder, drop an
                // empty .updateinprogress marker, copy the package contents, write
                // config\config.ini, and only then delete the marker. Every step logs and rethrows
                // on failure. The marker then stays behind, and the next run treats the folder as
                // unfinished and rebuilds it.
                try
                {
                    _ = Directory.CreateDirectory(appDirectory);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Directory created: {appDirectory}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to create directory: {appDirectory}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }

                /* Update checkpoint marker - indicates installation in progress */
                string updateCheckpointPath = Path.Combine(appDirectory, ".updateinprogress");

                try
                {
                    // An empty file is enough, because only the marker's existence is checked
                    // later.
                    File.WriteAllBytes(updateCheckpointPath, Array.Empty<byte>());

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File created: {updateCheckpointPath}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to create file: {updateCheckpointPath}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }

                try
                {
                    // The package always carries the application under app\app_0, whatever the
                    // version. Its contents land in the folder named after the version being
                    // installed.
                    DirectoryEx.CopyTo(
                        Path.Combine(downloadPath, "app\\app_0"),
                        appDirectory);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Directory contents written: {appDirectory}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to write directory contents: {appDirectory}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }

                string appConfigDirectory = Path.Combine(appDirectory, "config");

                try
                {
                    _ = Directory.CreateDirectory(appConfigDirectory);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Directory created: {appConfigDirectory}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to create directory: {appConfigDirectory}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }

                string configPath = Path.Combine(appConfigDirectory, "config.ini");

                try
                {
                    // The server configuration held by the running program is written into the new
                    // version's config folder, so the new folder starts with the current settings.
                    Config.ServerConfig.Save(configPath);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File created: {configPath}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to create file: {configPath}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }

                try
                {
                    // Deleting the marker is the last step, so a folder without a marker holds a
                    // finished copy. The existence check further down relies on this to skip
                    // reinstalling.
                    File.Delete(updateCheckpointPath);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File deleted: {updateCheckpointPath}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to delete file: {updateCheckpointPath}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }

            void WriteSelection()
            {
                // app\selection.txt under the application root receives only the folder name, not
                // a full path. For example, appDirectory <root>\app\app_2.3.1 writes app_2.3.1.
                string selectionPath = Storage.ApplicationRootDirectory("app", "selection.txt");

                try
                {
                    File.WriteAllText(selectionPath, Path.GetFileName(appDirectory));

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File created: {selectionPath}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to create file: {selectionPath}");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }

            void WriteRootFiles()
            {
                // Every top-level folder of the unpacked package except app, which
                // WriteApplicationFiles handles, maps to a folder of the same name under the
                // application root. Any failure rethrows and stops the remaining folders.
                foreach (string directory in new DirectoryInfo(downloadPath).GetDirectories().Select(directory => directory.Name).Except("app"))
                {
                    string destinationDirectory = Storage.ApplicationRootDirectory(null, directory);

                    try
                    {
                        // Clearing the destination first removes files the new package no longer
                        // ships, so the folder ends up holding exactly the package's contents.
                        DirectoryEx.DeleteContents(destinationDirectory);

                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Directory contents deleted: {destinationDirectory}");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to delete directory contents: {destinationDirectory}");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                        throw;
                    }

                    try
                    {
                        DirectoryEx.CopyTo(Path.Combine(downloadPath, directory), destinationDirectory);

                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Directory contents written: {destinationDirectory}");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to write directory contents: {destinationDirectory}");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                        throw;
                    }
                }

                foreach (string file in new DirectoryInfo(downloadPath).GetFiles().Select(file => file.Name))
                {
                    string destinationFile = Storage.ApplicationRootDirectory(null, file);
                    string tempFile = destinationFile + "." + App.ProductName + "_update";

                    try
                    {
                        // The file is read fully into memory and then written over the
                        // destination, which replaces the existing contents.
                        File.WriteAllBytes(destinationFile, File.ReadAllBytes(Path.Combine(downloadPath, file)));

                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File written: {destinationFile}");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogEntrySeverity.Assert, LogEntrySource.UI, LogEntryType.Info, $"Failed to write file: {destinationFile}");
                        Log.Exception(LogEntrySeverity.Assert, LogEntrySource.UI, ex);

                        try
                        {
                            File.WriteAllBytes(tempFile, File.ReadAllBytes(Path.Combine(downloadPath, file)));

                            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File written: {tempFile}");
                        }
                        catch (Exception exTemp)
                        {
                            Log.Write(LogEntrySeverity.Assert, LogEntrySource.UI, LogEntryType.Info, $"Failed to write file: {tempFile}");
                            Log.Exception(LogEntrySeverity.Assert, LogEntrySource.UI, exTemp);
                        }
                    }
                }
            }

            void DeleteZipFile()
            {
                try
                {
                    // Failing to delete the downloaded archive is logged at Assert severity and
                    // swallowed, because the update itself is already unpacked.
                    // DeleteTempDirectory handles its failures the same way.
                    File.Delete(zipFileName);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File deleted: {zipFileName}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Assert, LogEntrySource.UI, LogEntryType.Info, $"Failed to delete file: {zipFileName}");
                    Log.Exception(LogEntrySeverity.Assert, LogEntrySource.UI, ex);
                }
            }

            void DeleteTempDirectory()
            {
                try
                {
                    Directory.Delete(tempDirectory, true);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Directory deleted: {tempDirectory}");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Assert, LogEntrySource.UI, LogEntryType.Info, $"Failed to delete directory: {tempDirectory}");
                    Log.Exception(LogEntrySeverity.Assert, LogEntrySource.UI, ex);
                }
            }

            /* Download zip file, create temporary directory and unpack update */
            if (downloadFilePath != null)
            {
                // A caller-supplied archive stays where it is, and only a fresh temp folder is
                // created for unpacking. Otherwise an empty app_<version>.zip is created in a new
                // temp folder, that folder becomes tempDirectory, and the download fills the file.
                zipFileName = downloadFilePath;
                tempDirectory = TempDirectory.CreateDirectory();
            }
            else
            {
                zipFileName = TempDirectory.CreateFile($"app_{versionGalsavan?.ToString()}.zip", Array.Empty<byte>());
                tempDirectory = Path.GetDirectoryName(zipFileName);

                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Downloading update to {zipFileName}.");

                // The update system is Acd when App.IsData4Care is set and Galsavan otherwise. The
                // branch comes from the update config, and the version text is passed last.
                GalsavanUpdate.Download(App.IsData4Care ? GalsavanUpdateSystem.Acd : GalsavanUpdateSystem.Galsavan, Config.Update.UpdateBranch, zipFileName, downloadProgressCallback, versionGalsavan.ToString());

                // Invoked after the download returns and before anything is unpacked.
                downloadCompleteCallback();
            }

            // Without an application root there is nowhere to install, so the temp folder is
            // removed before throwing. The downloaded zip goes with it, since it lives in that
            // folder.
            if (Storage.Paths.ApplicationRootDirectory == null)
            {
                DeleteTempDirectory();

                throw new ApplicationException("Could not open root directory.");
            }

            // Unpacking goes into a subfolder of the temp folder, which keeps the package contents
            // apart from a zip that sits in the same folder. With no version the subfolder is
            // app_unknown, for example <temp>\app_unknown.
            downloadPath = Path.Combine(tempDirectory, $"app_{(versionGalsavan == null ? "unknown" : versionGalsavan.ToString())}");

            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Unpacking update to {downloadPath}");

            ZipFile.ExtractToDirectory(zipFileName, downloadPath);

            // When no version was given, it is read from the product version of the executable in
            // the unpacked package. This must happen before appDirectory is built from the
            // version.
            if (versionGalsavan == null)
            {
                versionGalsavan = new Version(FileVersionInfo.GetVersionInfo(Path.Combine(downloadPath, "data4doc.exe")).ProductVersion);
            }

            // Only an archive downloaded by this method is deleted; a caller's file is kept.
            if (downloadFilePath == null)
            {
                DeleteZipFile();
            }

            // For example, version 2.3.1 gives <root>\app\app_2.3.1.
            appDirectory = Path.Combine(Storage.ApplicationRootDirectory("app"), $"app_{versionGalsavan?.ToString()}");

            // A finished folder for this version (present, no marker) is reused untouched. A
            // folder still holding the marker is an interrupted install, so it is deleted
            // completely and rewritten from scratch.
            if (Directory.Exists(appDirectory) && !File.Exists(Path.Combine(appDirectory, ".updateinprogress")))
            {
                /* Skip application installation due to existing */
                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"App directory already exists: {appDirectory}");
            }
            else
            {
                if (Directory.Exists(appDirectory))
                {
                    Directory.Delete(appDirectory, true);
                }

                WriteApplicationFiles();
            }

            // The selection file and the root folders and files are written even when the app
            // folder was reused, so installing the same version again still refreshes them.
            WriteSelection();

            WriteRootFiles();

            // The temp folder goes last, after every copy from downloadPath has finished.
            DeleteTempDirectory();
        }

        /// <summary> Install <see cref="GalsavanData.Update.GalsavanUpdateSystem.Pro"/> update. </summary>
        /// <param name="downloadProgressCallbackPro">Download progress callback.</param>
        /// <param name="downloadCompleteCallbackPro">Download complete callback.</param>
        /// <param name="versionPro">Version of <see cref="GalsavanData.Update.GalsavanUpdateSystem.Pro"/> to install.</param>
        /// <param name="downloadFilePath"> Path of downloaded zip file. Will be downloaded if omitted.</param>
        /// <param name="alternativeTempBasePath"> Path of temp directory. Default is application root path. </param>
        public static void InstallPro(
            TransferCallback downloadProgressCallbackPro,
            Action downloadCompleteCallbackPro,
            string versionPro,
            string downloadFilePath = null,
            string alternativeTempBasePath = null)
        {
            // Locks the UI through LockApplication(true) and rethrows if that fails. This method
            // never calls LockApplication(false), so unlocking is left to the caller.
            void TryLockApplication()
            {
                try
                {
                    LockApplication(true);

                    Log.Write(LogEntrySeverity.Trace, LogEntrySource.UI, LogEntryType.Info, "Application locked.");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to lock application.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }

            // Stops the Windows service whose ServiceName equals the given name, then waits for
            // processes of that same name to disappear. If they do not, it kills the first one
            // still found. A service that cannot be found is only logged, while any exception is
            // logged and rethrown.
            void StopServiceByName(string processName)
            {
                try
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Stopping {processName}.");

                    // Services are matched by exact, case-sensitive comparison of ServiceName.
                    ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == processName);

                    if (service != null)
                    {
                        if (service.CanStop)
                        {
                            // ServiceController.Stop only sends the stop request and does not
                            // wait, so the process check below covers the actual exit.
                            service.Stop();

                            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Service '{processName}' stopped.");
                        }
                        else
                        {
                            Log.Write(LogEntrySeverity.Assert, LogEntrySource.UI, LogEntryType.Info, $"Service '{processName}' cannot be stopped or is not running.");
                        }

                        // ZalvoVel.CSharp.Timeout receives the no-process-left condition with a
                        // 30-second span and a 100-millisecond span. A false result leads to the
                        // kill below. This check also runs when the service could not be stopped.
                        bool serviceClosed = ZalvoVel.CSharp.Timeout(() => Process.GetProcessesByName(processName).None(), TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(100));

                        if (!serviceClosed)
                        {
                            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"'{processName}' is still running. Terminating process.");

                            Process process = Process.GetProcessesByName(processName).FirstOrDefault();

                            // Only the first matching process is killed; any others with the same
                            // name are left running.
                            process?.Kill();

                            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"'{processName}' was terminated.");
                        }
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Service '{processName}' not found.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to stop '{processName}'");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }

            // The service name is read once here for stopping. The MSW helpers read it again from
            // the same session property.
            string proServiceName = Singletons.Session.DataServiceClient.ProServiceName;
            string customDbPath;
            string customDbBackupPath;
            string serviceConfPath;
            string serviceConfBackupPath;
            string proInstallPath;
            string waitIniPath;
            string serviceConfRestorePath;

            string zipFileName = downloadFilePath;
            string proTempDirectory = string.Empty;

            // Unpacks the archive straight into proTempDirectory. When DownloadPro supplied the
            // paths, that folder also holds the zip, so deleting the zip afterwards leaves only
            // the unpacked files, which are later copied whole into the install folder.
            void ExtractPro()
            {
                try
                {
                    ZipFile.ExtractToDirectory(zipFileName, proTempDirectory);

                    if (downloadFilePath == null)
                    {
                        File.Delete(zipFileName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to extract PRO.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }


            // Copies db\mpi_custom.h2.db to backup\pro under the application root, overwriting any
            // earlier backup. A missing database is only logged and the update continues.
            // RestoreCustomDbBackup later restores whatever file sits at the backup path.
            void BackupCustomDb()
            {
                if (File.Exists(customDbPath))
                {
                    try
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Copying file {customDbPath} to {customDbBackupPath}.");

                        File.Copy(customDbPath, customDbBackupPath, true);

                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File {customDbPath} was copied to {customDbBackupPath}.");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to backup file {customDbPath}.");
                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                        throw;
                    }
                }
                else
                {
                    Log.Write(LogEntrySeverity.Assert, LogEntrySource.UI, LogEntryType.Info, $"File {customDbPath} not found. Skipping backup.");
                }
            }

            // The backup file name carries eight random alphanumeric characters. Unlike the
            // database, a missing or unreadable service.conf throws here, which stops the update
            // before anything in the install folder has been removed.
            void BackupServiceConf()
            {
                try
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Copying file {serviceConfPath} to {serviceConfBackupPath}.");

                    File.Copy(serviceConfPath, serviceConfBackupPath, true);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File {serviceConfPath} was copied to {serviceConfBackupPath}.");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to backup file {serviceConfPath}.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }

            // Deletes db\mpi_main.h2.db in the install folder. Returns true when the file is gone
            // or never existed, and false when deleting it throws. On false, the caller starts the
            // service again and aborts the update.
            bool IsProDeleted()
            {
                string mainDbPath = Path.Combine(proInstallPath, @"db\mpi_main.h2.db");

                if (File.Exists(mainDbPath))
                {
                    try
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Deleting {mainDbPath}");

                        File.Delete(mainDbPath);

                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Deleted {mainDbPath}");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Failed to delete {mainDbPath}. Terminating process.");
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.UI, LogEntryType.Exception, $"Exception caught by process: {ex.Message}");

                        return false;
                    }
                }

                return true;
            }

            // Deletes the whole install folder, copies the unpacked temp folder into its place,
            // then removes the temp folder. From here until the restores below, the custom
            // database and service.conf exist only as backups under the application root.
            void MoveProIntoTargetFolder()
            {
                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Start to move PRO into target folder.");

                try
                {
                    if (Directory.Exists(proInstallPath))
                    {
                        Directory.Delete(proInstallPath, true);
                    }

                    new DirectoryInfo(proTempDirectory).CopyTo(proInstallPath);

                    if (Directory.Exists(proTempDirectory))
                    {
                        Directory.Delete(proTempDirectory, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to move PRO into target folder.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }


            // Moves the backup into the install folder under its random name, deletes the
            // service.conf shipped in the new package, then moves the backup onto service.conf.
            // Failures are logged but not rethrown, so installation continues with whatever
            // service.conf is present. This includes the shipped one if the first move failed.
            void RestoreServiceConf()
            {
                try
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Moving file {serviceConfBackupPath} to {serviceConfRestorePath}.");

                    File.Move(serviceConfBackupPath, serviceConfRestorePath);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File {serviceConfBackupPath} was moved to {serviceConfRestorePath}.");

                    if (File.Exists(serviceConfPath))
                    {
                        File.Delete(serviceConfPath);
                    }

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Moving file {serviceConfRestorePath} to {serviceConfPath}.");

                    File.Move(serviceConfRestorePath, serviceConfPath);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"File {serviceConfRestorePath} was moved to {serviceConfPath}.");
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, "Failed to restore service.conf");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);
                }
            }

            // Removes any database shipped with the new files and copies the backup in its place,
            // creating the db folder when the package lacks one. The backup file itself is kept.
            // Errors are logged only.
            void RestoreCustomDbBackup()
            {
                try
                {
                    if (File.Exists(customDbPath))
                    {
                        File.Delete(customDbPath);
                    }

                    if (File.Exists(customDbBackupPath))
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Restoring mpi_custom.h2.db");

                        _ = Directory.CreateDirectory(Path.GetDirectoryName(customDbPath));
                        File.Copy(customDbBackupPath, customDbPath, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, "Failed to restore mpi_custom.h2.db");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);
                }
            }

            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Initializing PRO update.");

            // GetPaths throws when the install folder cannot be determined or contains no
            // ServiceUninstall.bat, so in those cases nothing has been downloaded, locked or
            // stopped yet. waitIniPath receives an empty string, and the uninstall path is
            // discarded.
            GetPaths(out proInstallPath, out waitIniPath, out _);

            if (downloadFilePath == null)
            {
                // DownloadPro returns both the zip path and the temp folder that serves as the
                // unpack target.
                DownloadPro(out zipFileName, out proTempDirectory, downloadProgressCallbackPro, downloadCompleteCallbackPro, versionPro);
            }
            else
            {
                zipFileName = downloadFilePath;

                // With a supplied archive, unpacking goes into a new temp folder, or into a new
                // GUID-named folder under alternativeTempBasePath. In the second case the UI is
                // already locked here, before extraction.
                if (alternativeTempBasePath.IsNullOrEmpty())
                {
                    proTempDirectory = TempDirectory.CreateDirectory();
                }
                else
                {
                    TryLockApplication();

                    string tempProDirectory = Path.Combine(alternativeTempBasePath, Create.Guid());
                    Directory.CreateDirectory(tempProDirectory);
                    proTempDirectory = tempProDirectory;
                }
            }

            // Extraction runs before the service is stopped, so a broken archive fails while the
            // current installation is still running.
            ExtractPro();

            // Calling this a second time on the alternative-path branch sets the same flag to true
            // again.
            TryLockApplication();

            StopServiceByName(proServiceName);

            // These paths are assigned only now, after GetPaths filled proInstallPath.
            // BackupCustomDb, BackupServiceConf and the restore helpers read them, so none of
            // those helpers may run before this point.
            customDbPath = Path.Combine(proInstallPath, @"db\mpi_custom.h2.db");
            customDbBackupPath = Storage.ApplicationRootDirectory(@"backup\pro", "mpi_custom.h2.db");
            serviceConfPath = Path.Combine(proInstallPath, "service.conf");
            string serviceConfBackupName = $"service_{Create.AlphaNumericString(8)}.conf";
            serviceConfBackupPath = Storage.ApplicationRootDirectory(@"backup\pro", serviceConfBackupName);
            serviceConfRestorePath = Path.Combine(proInstallPath, serviceConfBackupName);

            BackupCustomDb();
            BackupServiceConf();

            Thread.Sleep(TimeSpan.FromSeconds(30));  // Sleep 30 seconds to ensure that all processes are finished

            // If the main database cannot be deleted, the old files are still in place. The
            // service is started again from the existing folder through StartProWithMSW, and the
            // update aborts with an exception.
            if (!IsProDeleted())
            {
                string mainDbPath = Path.Combine(proInstallPath, @"db\mpi_main.h2.db");

                StartProWithMSW(proInstallPath, Singletons.Session.DataServiceClient.ProServiceName);

                throw new Exception($"Failed to delete {mainDbPath}. Terminating process.");
            }

            // A failure to remove the service is only logged, so the steps below still run.
            UninstallProWithMsw();

            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Waiting for Pro uninstall scripts to complete.");
            Thread.Sleep(TimeSpan.FromSeconds(10));

            // The order matters: the new files replace the folder first, the backups are then put
            // back into it, and only then is the service registered and started from that folder.
            MoveProIntoTargetFolder();

            RestoreServiceConf();
            RestoreCustomDbBackup();

            InstallProAndStartWithMsw(proInstallPath);
        }

        /// <summary>
        /// Waits until pro has initialized or the timeout has ellapsed.
        /// </summary>
        public static void WaitPro()
        {
            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Waiting for Pro to initialize.");

            // Config.Database.ProTimeout is read as seconds. The Ready check on TestConnection is
            // handed to ZalvoVel.CSharp.Timeout together with that limit and a one-second span.
            // The elapsed time is logged as mm:ss on success; otherwise a warning is logged. The
            // method returns without throwing either way.
            TimeSpan proTimeout = TimeSpan.FromSeconds(Config.Database.ProTimeout);
            Stopwatch proTimeoutStopwatch = ThreadFactory.StartStopwatch();

            if (ZalvoVel.CSharp.Timeout(() => Singletons.Session.DataServiceClient.TestConnection() == DataServiceClientAvailability.Ready, proTimeout, TimeSpan.FromSeconds(1)))
            {
                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Pro has initialized after {proTimeoutStopwatch.Elapsed.ToStringInvariant("mm':'ss")}.");

                return;
            }

            Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Pro did not initialize within the timeout period of {proTimeout.ToStringInvariant("mm':'ss")}.");
        }

        /// <summary>
        /// Lock the program.
        /// </summary>
        /// <param name="isInstalling">True to lock, false to unlock.</param>
        public static void LockApplication(bool isInstalling)
        {
            // Only sets IsInstallingDataService on the main window view model, and does so through
            // the main window's Dispatch rather than directly.
            Singletons.Views.MainWindow.Dispatch(() => Singletons.ViewModels.MainWindow.Update.IsInstallingDataService = isInstalling);
        }

        /// <summary>
        /// Returns the cache key of Pro for a specific version.
        /// </summary>
        /// <returns>Cache key.</returns>
        public static string GetProCacheKey(string versionPro)
        {
            try
            {
                // The key is the MD5 hash of the version text followed by the branch's Pro release
                // date formatted dd.MM.yyyy. When no release date is returned, only the version
                // text is hashed. DownloadPro builds the same text inline, so both must change
                // together.
                return Hashes.Compute($"{versionPro}{GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.Pro, Config.Update.UpdateBranch)?.ToStringInvariant("dd.MM.yyyy")}", HashType.MD5);
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Pro failed to generate cache key.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                throw;
            }
        }

        private static void GetPaths(out string installationPath, out string servicePlatformUninstallPath, out string proUninstallPath)
        {
            // The install folder is looked up by service name. servicePlatformUninstallPath is
            // always empty. A blank folder, or one without ServiceUninstall.bat, throws
            // ApplicationException after logging.
            installationPath = GalsavanUpdate.GetInstallationPath(GalsavanUpdateSystem.Pro, Singletons.Session.DataServiceClient.ProServiceName);
            servicePlatformUninstallPath = "";
            proUninstallPath = Path.Combine(installationPath, "ServiceUninstall.bat");


            if (installationPath.IsNullOrWhiteSpace())
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Could not determine {Singletons.Session.DataServiceClient.ProServiceName} install directory.");

                throw new ApplicationException("Could not determine Pro install directory.");
            }

            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Pro directory: {installationPath}");

            if (!File.Exists(proUninstallPath))
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"File '{Path.GetFileName(proUninstallPath)}' not found.");

                throw new ApplicationException("Could not find PRO uninstaller.");
            }
        }

        /// <summary>
        /// Download ZIP file name of <see cref="GalsavanData.Update.GalsavanUpdateSystem.Pro"/>.
        /// </summary>
        /// <param name="zipFileName"> File name of downloaded zip file. Dont need to be located in <paramref name="proTempDirectory"/>.</param>
        /// <param name="proTempDirectory"> Temp directory for unzipping.</param>
        /// <param name="downloadProgressCallbackPro">Download progress callback.</param>
        /// <param name="downloadCompleteCallbackPro">Download complete callback.</param>
        /// <param name="versionPro">Version of <see cref="GalsavanData.Update.GalsavanUpdateSystem.Pro"/> to download.</param>
        private static void DownloadPro(out string zipFileName, out string proTempDirectory, TransferCallback downloadProgressCallbackPro, Action downloadCompleteCallbackPro, string versionPro)
        {
            // The zip is created in a fresh temp folder, and that folder doubles as the unpack
            // target returned to the caller.
            zipFileName = TempDirectory.CreateFile("mmi-pharmindex-pro.zip", Array.Empty<byte>());
            proTempDirectory = Path.GetDirectoryName(zipFileName);

            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Downloading PRO update to {proTempDirectory}");

            try
            {
                /* Download complete file */
                string proCacheText = $"{versionPro}{GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.Pro, Config.Update.UpdateBranch)?.ToStringInvariant("dd.MM.yyyy")}";
                string proCacheKey = Hashes.Compute(proCacheText, HashType.MD5);

                Log.Write(LogEntrySeverity.Trace, LogEntrySource.UI, LogEntryType.Info, $"Pro download cache text: {proCacheText}");
                Log.Write(LogEntrySeverity.Trace, LogEntrySource.UI, LogEntryType.Info, $"Pro download cache key: {proCacheKey}");

                // The cache key built above is passed in the position where InstallGalsavan passes
                // the version text.
                GalsavanUpdate.Download(GalsavanUpdateSystem.Pro, Config.Update.UpdateBranch, zipFileName, downloadProgressCallbackPro, proCacheKey);

                downloadCompleteCallbackPro();

                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "PRO download completed.");
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to download PRO.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                throw;
            }
        }

        private static void InstallProAndStartWithMsw(string currentServiceDir)
        {
            // Registers the service with MSW.exe from the new folder in five numbered steps:
            // install, AppDirectory, Description, AppStopMethodConsole set to 30000, and high
            // priority. It then starts the service. Any exception is logged and rethrown.
            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Start install PRO with MSW.");

            try
            {
                string serviceName = Singletons.Session.DataServiceClient.ProServiceName;
                string workingDir = $"\"{currentServiceDir}\"";
                string serviceDescription = "\"MMI-Pharmindex-Pro-data4doc Windows Dienst\"";
                // The executable is the first file whose name starts with the expected prefix;
                // First throws when none exists. GetFiles returns full paths, so the Path.Combine
                // below yields that same full path, which is then wrapped in quotes.
                string anwendungName = Directory.GetFiles(currentServiceDir).Where(file => Path.GetFileName(file).StartsWith("MMI-Pharmindex-Pro")).First();
                string anwendungPath = $"\"{Path.Combine(currentServiceDir, anwendungName)}\"";

                // install PRO
                ExecuteProcessWithParameter(currentServiceDir, $"install {serviceName} {anwendungPath}", 1);
                // set the working path
                ExecuteProcessWithParameter(currentServiceDir, $"set {serviceName} AppDirectory {workingDir}", 2);
                // set description
                ExecuteProcessWithParameter(currentServiceDir, $"set {serviceName} Description {serviceDescription}", 3);
                // set timeout
                ExecuteProcessWithParameter(currentServiceDir, $"set {serviceName} AppStopMethodConsole 30000", 4);
                // allow PRO to use more system resources
                ExecuteProcessWithParameter(currentServiceDir, $"set {serviceName} AppPriority HIGH_PRIORITY_CLASS", 5);

                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Installing PRO with MSW finished.");

                StartProWithMSW(currentServiceDir, serviceName);
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, "Failed to install PRO with MSW.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                throw;
            }
        }

        private static void StartProWithMSW(string currentServiceDir, string serviceName)
        {
            // start PRO
            ExecuteProcessWithParameter(currentServiceDir, $"start {serviceName}", 6);

            if (!(ZalvoVel.CSharp.Timeout(() => new ServiceController(serviceName).Status == ServiceControllerStatus.Running, TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(100))))
            {
                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"'{serviceName}' isn't running. Try to start PRO with code.");

                try
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Starting {serviceName}.");

                    ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

                    if (service != null)
                    {
                        // ServiceController.Start sends the start request without waiting for
                        // Running, so the method returns right after the request.
                        service.Start();
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Service '{serviceName}' started.");
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Service '{serviceName}' not found.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, $"Failed to start {serviceName}.");
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);

                    throw;
                }
            }
        }

        private static void ExecuteProcessWithParameter(string currentServiceDir, string parameter, int step)
        {
            // Runs MSW.exe from the given folder with the given arguments and waits for it to
            // exit. The step number only labels log lines. The exit code is not read, so a failing
            // MSW command does not stop the sequence of steps.
            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Start executing step {step}");
            using (Process process = new Process())
            {
                string pathToMsw = Path.Combine(currentServiceDir, "MSW.exe");
                string pathToMswWithQuotes = $"\"{pathToMsw}\"";

                process.StartInfo.FileName = pathToMswWithQuotes;
                process.StartInfo.Arguments = parameter;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                if (process.Start())
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Core, LogEntryType.Info, $"Executing step {step} with parameter '{parameter}'");
                    process.WaitForExit();
                }

                Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"Step {step} finished");
            }
        }

        private static void UninstallProWithMsw()
        {
            // Removes the service with MSW remove <name> confirm, using the MSW path that
            // GalsavanUpdate returns for the service name. Errors are logged only, so InstallPro
            // continues afterwards.
            Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, "Start uninstalling PRO with MSW.");

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = GalsavanUpdate.GetMSWPathWithQuotes(Singletons.Session.DataServiceClient.ProServiceName);
                    process.StartInfo.Arguments = $"remove {Singletons.Session.DataServiceClient.ProServiceName} confirm";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    if (process.Start())
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Core, LogEntryType.Info, $"Executing uninstall PRO with MSW");
                        process.WaitForExit();
                    }

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.UI, LogEntryType.Info, $"PRO was uninstalled with MSW.");
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.UI, LogEntryType.Info, "Failed to uninstall PRO with MSW.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);
            }
        }

        static string GetLocalPathFromUnc(string uncPath)
        {
            // Returns the input unchanged unless it parses as an absolute UNC URI whose host is
            // this machine and whose share WMI can find. In that case it joins the share's local
            // folder with the remaining path. For example, \\thispc\tools\bin\x with share tools
            // at D:\tools gives D:\tools\bin\x.
            Uri uri;

            // Try to parse the UNC path as a URI
            try
            {
                uri = new Uri(uncPath, UriKind.Absolute);
            }
            catch (UriFormatException)
            {
                return uncPath;
            }

            if (!uri.IsUnc)
            {
                return uncPath;
            }

            if (!IsPathLocal(uri))
            {
                return uncPath;
            }
            // The host is the local machine. We need to find the actual local path.
            // The absolute path will be in the form: ShareName/LocalPath

            // Split the absolute path into segments
            string[] segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length == 0)
            {
                return uncPath;
            }

            // The first segment is the share name
            string shareName = segments[0];

            // Now query the local system for the share information
            string localSharePath = null;
            try
            {
                // You can use WMI or system API to query share information
                // For simplicity, we'll use ManagementObjectSearcher with WMI
                string escapedShareName = shareName.Replace("\\", "\\\\").Replace("'", "\\'");

                using (var searcher = new System.Management.ManagementObjectSearcher(
                    new System.Management.SelectQuery("Win32_Share", $"Name='{escapedShareName}'")))
                {
                    // Only the first matching share is used. Any WMI error, or a share without a
                    // path, falls back to the original input.
                    foreach (System.Management.ManagementObject share in searcher.Get())
                    {
                        localSharePath = share["Path"]?.ToString();
                        break;
                    }
                }
            }
            catch
            {
                return uncPath;  // Fallback
            }

            if (string.IsNullOrEmpty(localSharePath))
            {
                return uncPath;  // Fallback
            }

            // Combine the share's local path with the remaining segments
            string relativePath = string.Empty;
            // The rest of the path is rebuilt as the second segment combined with all later
            // segments joined by the directory separator. For example, bin and x give bin\x. With
            // only the share segment, the share's local root itself is returned.
            if (segments.Length > 1)
            {
                using (IEnumerator<string> enumerator = segments.Skip(1).GetEnumerator())
                {
                    if (enumerator.MoveNext())
                    {
                        relativePath = Path.Combine(enumerator.Current, string.Join(Path.DirectorySeparatorChar.ToString(), segments.Skip(2)));
                    }
                }
            }

            return Path.Combine(localSharePath, relativePath);
        }

        public static bool IsPathLocal(Uri uri)
        {
            // A host counts as local when it equals the machine name, ignoring case, or when any
            // address it resolves to is also an address of the machine name. Any DNS failure
            // counts as not local.
            string host = uri.Host;

            // Check if the host matches the local machine name
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Resolve local IP addresses
            try
            {
                var localIPs = System.Net.Dns.GetHostAddresses(Environment.MachineName).Select(ip => ip.ToString());

                // Resolve the host to IP addresses
                var hostIPs = System.Net.Dns.GetHostAddresses(host).Select(ip => ip.ToString());

                // Check if any host IP matches a local IP
                if (hostIPs.Any(ip => localIPs.Contains(ip)))
                {
                    return true;
                }
            }
            catch
            {
                // DNS resolution failed, assume it's not local
            }

            return false;
        }
    }
}
