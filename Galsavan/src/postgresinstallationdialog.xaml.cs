/*
 * Runs an unattended PostgreSQL setup from a window. On load it fetches optional helper tools,
 * downloads the installer into a temporary file, picks a free TCP port and runs the installer with
 * that port. After a successful install it switches the configured connection string to the new
 * server. If none of the preset ports is free, the window shows a port box, and the user's
 * check-then-assign clicks resume the same installation path. The _finished flag blocks closing
 * until the installation task ends; a continuation then deletes the setup file and calls Close.
 */
using System;
using System.Net.Http;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using GalsavanData.Update;
using GalsavanData.UserManagement.Sql;
using ZalvoVel.Extensions;
using ZalvoVel.IO;
using ZalvoVel.IO.FileSystem;
using ZalvoVel.IO.Http;
using ValbeRia.Logging;
using ValbeRia.Sql;

namespace Galsavan
{
    public partial class PostgresInstallationDialog : Window, INotifyPropertyChanged
    {
        private const uint MF_BYCOMMAND = 0u;
        /// <summary>
        /// Win32 system-command id of the Close entry; OnSourceInitialized removes it from the
        /// system menu, which disables the title-bar close button.
        /// </summary>
        private const uint SC_CLOSE = 61536u;
        private const string DownloadUrl = "https://cdn.example/release/PostgreSQL/postgresql-15.6-1-windows-x64.exe?v=15.6-1";
        private const string DownloadUrlUninstall = "https://cdn.example/release/PostgreSQL/UninstallPostgresql.exe?v=15.6-1";
        private const string DownloadUrlPowershell = "https://cdn.example/release/PostgreSQL/DeleteRegSolnoRex.txt?v=15.6-1";
        /// <summary>
        /// File name for the empty temp file that the installer download is written into;
        /// DownloadPath is rebuilt from the same name and directory.
        /// </summary>
        private const string PostgreSqlFile = "d4d_postgresql-15.6-1-windows-x64.exe";

        /// <summary>
        /// Set when StartInstallation ends, on success or failure; until then Window_Closing
        /// cancels every close attempt, including Close calls from code.
        /// </summary>
        private bool _finished;
        private bool _isPostgresIndeterminate;
        private double _progressPostgres;
        private string _step;
        private Visibility _progressVisibility;
        private Visibility _portVisibility = Visibility.Collapsed;

        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", EntryPoint = "RemoveMenu")]
        private static extern uint RemoveMenu(IntPtr hMenu, uint nPosition, uint wFlags);

        public bool InstallationSuccessful { get; set; }

        public int ErrorCode { get; set; }

        public int PostgresPort { get; set; }

        /// <summary>
        /// Path returned by TempDirectory.CreateFile; the download is written to it and DeleteSetup
        /// deletes it.
        /// </summary>
        private string ExeFileName { get; set; }

        /// <summary>
        /// Path the installer process is started from, built from ExeFileName's directory and
        /// PostgreSqlFile.
        /// </summary>
        private string DownloadPath { get; set; }

        public bool IsPostgresIndeterminate
        {
            get { return _isPostgresIndeterminate; }
            set
            {
                _isPostgresIndeterminate = value;
                RaisePropertyChanged("IsPostgresIndeterminate");
            }
        }

        public double ProgressPostgres
        {
            get { return _progressPostgres; }
            set
            {
                _progressPostgres = value;
                RaisePropertyChanged("ProgressPostgres");
            }
        }

        public string Step
        {
            get { return _step; }
            set
            {
                _step = value;
                RaisePropertyChanged("Step");
            }
        }

        public Visibility ShowPortVisibility
        {
            get { return _portVisibility; }
            set
            {
                _portVisibility = value;
                RaisePropertyChanged("ShowPortVisibility");
            }
        }

        public Visibility ProgressVisibility
        {
            get { return _progressVisibility; }
            set
            {
                _progressVisibility = value;
                RaisePropertyChanged("ProgressVisibility");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The native handle exists only from this point on, so the system menu can first be edited
        /// here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WindowInteropHelper helper = new WindowInteropHelper(this);
            RemoveMenu(GetSystemMenu(helper.Handle, false), SC_CLOSE, MF_BYCOMMAND);
        }

        public PostgresInstallationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows step 1, waits five seconds, then runs the tool download, the installer download
        /// and the port selection through Async.Create. The second delegate passed to Run hides the
        /// progress bar once the work delegate has returned.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Step = "Schritt 1: Download wird initialisiert.";
            await Task.Delay(5000);

            Async.Create(() =>
            {
                Step = "Schritt 2: PostgreSQL wird heruntergeladen. Dieser Vorgang kann ein paar Minuten dauern.";
                try
                {
                    StartDownloadTools();
                    StartDownload((bytes, totalBytes) =>
                    {
                        // The percentage divides the callback's second argument by a fixed
                        // constant, so it is not tied to a size the server reports; Download first
                        // reports (0, 0), which starts the bar at 0.
                        ProgressPostgres = totalBytes * 100d / 3.36432992e+08;
                    }, () =>
                    {
                        // Once the file is written, the bar turns indeterminate while the root
                        // check and port search run.
                        IsPostgresIndeterminate = true;
                    });
                }
                catch (Exception ex)
                {
                    // Any failure that escapes StartDownload, including its root-directory
                    // exception, is logged and shown, and the process then ends with exit code 1.
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Application, LogEntryType.General, "Error on downloading PostgreSQL.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Application, ex);
                    MessageBox.Show("Es ist ein Fehler beim Herunterladen von PostgreSQL aufgetreten. Der Download wurde abgebrochen, bitte starten Sie den Download erneut! Falls das Problem bestehen bleibt, überprüfen Sie bitte Ihre Internetverbindung.", "PostgreSQL Download fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Application, LogEntryType.General, "Application exited. ExitCode: 1");
                    Application.Current?.Shutdown(1);
                    Environment.Exit(1);
                }
                // StartDownload returns as soon as it has either shown the port box or queued the
                // installation task, so these lines run without waiting for the installer.
                IsPostgresIndeterminate = false;
                ProgressPostgres = 100d;
            }).Run(() =>
            {
                ProgressVisibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Fetches the uninstaller and a PowerShell script into the "uninstall" folder under the
        /// registry installation path. Failures are logged and swallowed, so the main download
        /// always proceeds.
        /// </summary>
        private void StartDownloadTools()
        {
            try
            {
                string uninstallDirectory = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), "uninstall");
                string sqlServerDirectory = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), "SqlServer2014");
                // The uninstall folder is created even when the SqlServer2014 folder is missing
                // and nothing is downloaded into it.
                Directory.CreateDirectory(uninstallDirectory);
                // The tools are fetched only when a SqlServer2014 folder exists next to the
                // installation.
                if (!Directory.Exists(sqlServerDirectory))
                    return;

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Application, LogEntryType.General, "Start downloading solnorex PostgreSQL tools.");
                string uninstallFile = "UninstallPostgresql.exe";
                string powershellFile = "DeleteRegSolnoRex.ps1";

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Application, LogEntryType.General, "Start download " + uninstallFile + ".");
                ((HttpRequest)new HttpClient().CreateGetRequest(DownloadUrlUninstall)).ReadFile(Path.Combine(uninstallDirectory, uninstallFile));
                Log.Write(LogEntrySeverity.Information, LogEntrySource.Application, LogEntryType.General, uninstallFile + " was successfully downloaded.");

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Application, LogEntryType.General, "Start download " + powershellFile + ".");
                ((HttpRequest)new HttpClient().CreateGetRequest(DownloadUrlPowershell)).ReadFile(Path.Combine(uninstallDirectory, powershellFile));
                Log.Write(LogEntrySeverity.Information, LogEntrySource.Application, LogEntryType.General, powershellFile + " was successfully downloaded.");

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Application, LogEntryType.General, "Downloading solnorex PostgreSQL tools finished.");
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Application, LogEntryType.General, "Error on downloading PostgreSQL tools.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Application, ex);
            }
        }

        /// <summary>
        /// Downloads the installer, checks the root directory and then picks a port. With a free
        /// preset port it queues the installation at once; otherwise it leaves the window waiting
        /// for the user's port.
        /// </summary>
        private void StartDownload(TransferCallback downloadProgressCallback, Action downloadCompleteCallback)
        {
            Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "Initializing PostgreSQL 15.6.1 installation.");
            // Creating an empty file first fixes the temp path. Its directory is reused for
            // DownloadPath, and it is deleted on the failure path below.
            ExeFileName = TempDirectory.CreateFile(PostgreSqlFile, new byte[0]);
            string tempDirectory = Path.GetDirectoryName(ExeFileName);

            Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "Downloading PostgreSQL 15.6.1 setup to " + ExeFileName);
            Download(ExeFileName, downloadProgressCallback);
            downloadCompleteCallback();

            // A missing root directory removes the whole temp folder, including the downloaded
            // installer, before throwing to Window_Loaded.
            if (Storage.Paths.ApplicationRootDirectory == null)
            {
                try
                {
                    Directory.Delete(tempDirectory, true);
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "Directory deleted: " + tempDirectory);
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.Database, LogEntryType.General, "Failed to delete directory: " + tempDirectory);
                    Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Database, ex);
                }
                throw new ApplicationException("Could not open root directory.");
            }

            DownloadPath = Path.Combine(tempDirectory, PostgreSqlFile);

            Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "Check available port for PostgreSQL 15.6.1.");
            // Tries the preset ports in order; for example, if 54320 has a listener and 54321 does
            // not, 54321 is used.
            int port = CheckPort();
            // With no free preset port, installation waits for AssignPort_Click, which queues the
            // same task and continuation as below.
            if (port == -1)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Database, LogEntryType.General, "Can't find available port for PostgreSQL 15.6.1. User must choose it himself.");
                Step = "solnorex konnte keinen freien Port für PostgreSQL finden, bitte geben Sie einen zwischen 1024 - 65535 ein.";
                ShowPortVisibility = Visibility.Visible;
                return;
            }

            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Database, LogEntryType.General, string.Format("Available port for PostgreSQL {0} is {1}.", "15.6.1", port));
            PostgresPort = port;

            // The continuation runs whatever the task's outcome. StartInstallation catches its own
            // exceptions, so deleting the setup file and closing follow both success and failure.
            Task.Run(async () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressVisibility = Visibility.Visible;
                    IsPostgresIndeterminate = true;
                });
                await StartInstallation();
            }).ContinueWith(t =>
            {
                DeleteSetup();
                this.Dispatcher.Invoke(() => Close());
            });
        }

        private void DeleteSetup()
        {
            try
            {
                File.Delete(ExeFileName);
                Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "File deleted: " + ExeFileName);
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Database, LogEntryType.General, "Failed to delete file: " + ExeFileName);
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Database, ex);
            }
        }

        /// <summary>
        /// Runs the downloaded installer hidden with the chosen port and waits for it to exit. On
        /// exit code 0 it registers the service, port, firewall rule and database and switches the
        /// connection strings. Every path sets _finished, InstallationSuccessful and, on failure,
        /// ErrorCode.
        /// </summary>
        private async Task StartInstallation()
        {
            Step = "Schritt 3: PostgreSQL wird installiert. Dieser Vorgang kann ein paar Minuten dauern.";
            string installDirectory = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), "postgresql");
            string dataDirectory = Path.Combine(installDirectory, "data");
            string arguments = string.Format("--mode unattended --unattendedmodeui none --superaccount {0} --superpassword \"{1}\" --datadir \"{2}\" --servicename {3} --serverport {4} --prefix \"{5}\" --disable-components pgAdmin,stackbuilder --create_shortcuts 0",
                PostgreSqlDataSource.User, PostgreSqlDataSource.Password, dataDirectory, PostgreSqlDataSource.ServiceName, PostgresPort, installDirectory);
            // A copy of the arguments with the password replaced by "xxx", so the log never holds
            // the superuser password.
            string loggedArguments = string.Format("--mode unattended --unattendedmodeui none --superaccount {0} --superpassword \"xxx\" --datadir \"{1}\" --servicename {2} --serverport {3} --prefix \"{4}\" --disable-components pgAdmin,stackbuilder --create_shortcuts 0",
                PostgreSqlDataSource.User, dataDirectory, PostgreSqlDataSource.ServiceName, PostgresPort, installDirectory);

            try
            {
                // The access rule on the install folder is added before the installer runs in it.
                PostgresSettings.AddAccessRule(installDirectory);
                using (Process process = new Process())
                {
                    // The path is quoted so a temp path containing spaces stays one file name.
                    process.StartInfo.FileName = "\"" + DownloadPath + "\"";
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // If Start returns false, reading ExitCode below throws
                    // InvalidOperationException, and the general catch records error code 1.
                    if (process.Start())
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "Start installation of PostgreSQL 15.6.1 with following parameters:");
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, loggedArguments);
                        process.WaitForExit();
                    }

                    if (process.ExitCode == 0)
                    {
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, "Installation of PostgreSQL 15.6.1 finished.");
                        PostgreSqlDataSource.ChangeServiceDescription();
                        PostgreSqlDataSource.AddPortParameterToServiceRegistry(PostgresPort);
                        ProDataSource.AddPortParameterToProServiceRegistry(ProDataSource.GetProPort());
                        PostgreSqlDataSource.AddFirewallRule(PostgresPort, true);
                        PostgreSqlDataSource.CreateDatabase(PostgresPort);
                        // The old connection string is copied into ConnectionStringMsSql with port
                        // 0 before ConnectionString is replaced, because the copy reads from the
                        // current value.
                        Config.Database.ConnectionStringMsSql = new SqlConnectionString(Config.Database.ConnectionString.Host, Config.Database.ConnectionString.Username, Config.Database.ConnectionString.Password, Config.Database.ConnectionString.Database, 0);
                        Config.Database.ConnectionString = new SqlConnectionString(PostgreSqlDataSource.Host, PostgreSqlDataSource.User, PostgreSqlDataSource.Password, PostgreSqlDataSource.Database, PostgresPort);
                        InstallationSuccessful = true;
                    }
                    else
                    {
                        string message;
                        // Maps installer exit codes to log text only; for example, 6 logs the
                        // service error and 9 falls to the default. ErrorCode keeps the raw
                        // number.
                        switch (process.ExitCode)
                        {
                            case 1:
                                message = "Installation error not specific to PostgreSQL.";
                                break;
                            case 2:
                                message = "File or directory access error.";
                                break;
                            case 3:
                                message = "Input/output error";
                                break;
                            case 4:
                                message = "Error during execution of the installation script.";
                                break;
                            case 5:
                                message = "Authentication or access error.";
                                break;
                            case 6:
                                message = "Error installing the PostgreSQL service.";
                                break;
                            case 7:
                                message = "Error installing additional components or extensions for PostgreSQL.";
                                break;
                            case 8:
                                message = "Error in PostgreSQL configuration.";
                                break;
                            default:
                                message = "Unkown error.";
                                break;
                        }
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Database, LogEntryType.General, string.Format("Installation of PostgreSQL {0} finished with following exit code: {1} and error message: {2}", "15.6.1", process.ExitCode, message));
                        ErrorCode = process.ExitCode;
                        InstallationSuccessful = false;
                    }

                    // _finished is set before the five-second wait, so the continuation's Close is
                    // no longer cancelled once this method returns.
                    _finished = true;
                    Step = "Schritt 4: Update wird abgeschlossen. Bitte warten.";
                    PostgresSettings.AddHostConnection();
                    await Task.Delay(5000);
                }
            }
            catch (Win32Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Database, LogEntryType.General, "Installation of PostgreSQL 15.6.1 stopped with following error message: " + ex.Message);
                ErrorCode = ex.ErrorCode;
                InstallationSuccessful = false;
                _finished = true;
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Database, LogEntryType.General, "Installation of PostgreSQL 15.6.1 stopped with following error message: " + ex.Message);
                // Any other failure, including the one after an unsuccessful Start, is reported as
                // error code 1.
                ErrorCode = 1;
                InstallationSuccessful = false;
                _finished = true;
            }
        }

        /// <summary>
        /// Returns the port if it lies in 1024–65535 and no active TCP listener uses it, else -1.
        /// For example, 80 gives -1 from the range check, and a port with a listener also gives -1.
        /// Only listening TCP sockets are considered.
        /// </summary>
        private int CheckPort(int port)
        {
            if (port < 1024 || port > 65535)
                return -1;

            if (!IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(p => p.Port == port))
                return port;

            return -1;
        }

        private int CheckPort()
        {
            // Fixed candidate ports, tried in this order.
            int[] ports = new int[] { 54320, 54321, 54322 };
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            foreach (int port in ports)
            {
                // The listener list is fetched again for each candidate, so each check uses a
                // fresh snapshot.
                if (!properties.GetActiveTcpListeners().Any(p => p.Port == port))
                    return port;
            }
            return -1;
        }

        /// <summary>
        /// Reports (0, 0) first so the progress bar starts at zero, streams the installer into path
        /// with progress callbacks, and then marks the file temporary and excluded from content
        /// indexing.
        /// </summary>
        private static void Download(string path, TransferCallback callback)
        {
            callback(0L, 0L);
            ((HttpRequest)new HttpClient().CreateGetRequest(DownloadUrl)).ReadFile(path, callback);
            new FileInfo(path).Attributes |= FileAttributes.Temporary | FileAttributes.NotContentIndexed;
        }

        /// <summary>
        /// Cancels every close attempt, whether from the user or from Close, until _finished is
        /// set.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_finished)
            {
                MessageBox.Show("solnorex darf während der Installation von PostgreSQL nicht geschlossen werden!", "solnorex - Einrichtung PostgreSQL Datenbank", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text containing any non-digit is marked handled, which keeps it out of the
            // box.
            Regex regex = new Regex("[^0-9]+");
            // Any typed input disables Assign and re-enables Check, so a changed port must be
            // checked again before it can be assigned.
            btnAssign.IsEnabled = false;
            btnCheck.IsEnabled = true;
            e.Handled = regex.IsMatch(e.Text);
        }

        private void CheckPort_Click(object sender, RoutedEventArgs e)
        {
            // The check fails on the -1 result from CheckPort(int); on success only Assign is
            // enabled, which locks in the checked value until the text changes.
            if (CheckPort(txbPort.Text.ToInt32OrDefault()) <= 0)
            {
                btnAssign.IsEnabled = false;
                MessageBox.Show("Angegebener Port ist nicht verfügbar, bitte anderen probieren.", "Port-Prüfung", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            btnCheck.IsEnabled = false;
            btnAssign.IsEnabled = true;
        }

        private void AssignPort_Click(object sender, RoutedEventArgs e)
        {
            // The port is parsed again from the text box; the button is enabled only after
            // CheckPort_Click accepted the same text.
            PostgresPort = txbPort.Text.ToInt32OrDefault();
            Log.Write(LogEntrySeverity.Information, LogEntrySource.Database, LogEntryType.General, string.Format("User set following port for PostgreSQL {0}: {1}", "15.6.1", PostgresPort));

            // Same task and continuation as the automatic path in StartDownload, with the port box
            // hidden first.
            Task.Run(async () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    ShowPortVisibility = Visibility.Collapsed;
                    ProgressVisibility = Visibility.Visible;
                    IsPostgresIndeterminate = true;
                });
                await StartInstallation();
            }).ContinueWith(t =>
            {
                DeleteSetup();
                this.Dispatcher.Invoke(() => Close());
            });
        }

        private void txbPort_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Copy, cut and paste are blocked, so pasted text cannot bypass the digit filter in
            // PreviewTextInput.
            e.Handled = e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Paste;
        }

        /// <summary>
        /// Also fires on deletions such as Backspace, which raise no PreviewTextInput, so any edit
        /// forces a new check.
        /// </summary>
        private void txbPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            btnAssign.IsEnabled = false;
            btnCheck.IsEnabled = true;
            // Setting Handled on TextChanged only stops the event from routing further; it does
            // not undo the text change.
            e.Handled = regex.IsMatch(txbPort.Text);
        }
    }
}
