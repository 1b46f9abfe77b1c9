/*
 * Runs a WPF window that sets up a PostgreSQL instance for the product from an existing server
 * installation. It picks a TCP port, initializes a data directory with pg_ctl, edits
 * postgresql.conf, registers and starts a Windows service, and then stores the new connection
 * settings. On load it may first download helper files, then waits and tries three fixed ports; if
 * all are taken, a port panel appears where the user must check a port before Assign is enabled.
 * Either path runs StartInstallation on a thread-pool thread and closes the window when it
 * returns. The user cannot close the window until StartInstallation's finally block sets
 * _finished, and the outcome is left in InstallationSuccessful, ErrorCode and PostgresPort.
 */
using Microsoft.Win32;
using Npgsql;
using System;
using System.Net.Http;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using GalsavanData.Update;
using GalsavanData.UserManagement.Sql;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.IO.Http;
using ValbeRia.Logging;
using ValbeRia.Sql;


namespace Galsavan
{
    /// <summary>
    /// Interaktionslogik für PostgresExistingInstallationDialog.xaml
    /// </summary>
    public partial class PostgresExistingInstallationDialog : Window, INotifyPropertyChanged
    {
        #region Events

        /// <summary>
        /// Occurs when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Consts

        /// <summary>
        /// Download locations used by StartDownloadTools; each file is fetched with a single GET
        /// request.
        /// </summary>
        private const string DownloadUrlUninstall = "https://cdn.vendor.example/release/PostgreSQL/UninstallPostgresql.exe?v=15.6-1";
        private const string DownloadUrlPowershell = "https://cdn.vendor.example/release/PostgreSQL/DeleteRegData4Doc.txt?v=15.6-1";
        /// <summary>
        /// Win32 flag for RemoveMenu: with MF_BYCOMMAND, nPosition is read as a command ID rather
        /// than a menu index.
        /// </summary>
        private const uint MF_BYCOMMAND = 0x00000000;
        /// <summary>
        /// Command ID of the system menu's Close item; OnSourceInitialized passes it to RemoveMenu.
        /// </summary>
        private const uint SC_CLOSE = 0xF060;

        #endregion

        #region Private methods

        /// <summary>
        /// Win32 import; with bRevert false it returns a handle to the window's own system menu,
        /// which can then be changed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// Win32 import used to remove one item from the system menu handle returned by
        /// GetSystemMenu.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint RemoveMenu(IntPtr hMenu, uint nPosition, uint wFlags);

        /// <summary>
        /// Stays false until StartInstallation's finally block runs; while false, Window_Closing
        /// cancels every close request.
        /// </summary>
        private bool _finished;
        private bool _isPostgreIndeterminate;
        private double _progressPostgres;
        private string _step;
        /// <summary>
        /// Starts collapsed, so the manual port panel stays hidden unless CheckPort() finds no free
        /// default port.
        /// </summary>
        private Visibility _portVisibility = Visibility.Collapsed;
        private Visibility _progressVisibility;

        /// <summary>
        /// The window handle exists only after SourceInitialized, so the system menu can be edited
        /// here at the earliest.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var helper = new WindowInteropHelper(this);
            var sysMenuHandle = GetSystemMenu(helper.Handle, false);
            // Removing the Close command also disables the title-bar close button, so closing
            // through the system menu is blocked from the start; Window_Closing still guards other
            // routes such as Alt+F4.
            RemoveMenu(sysMenuHandle, SC_CLOSE, MF_BYCOMMAND);
        }

        /// <summary>
        /// RaisePropertyChanged
        /// </summary>
        /// <param name="propertyName"></param>
        private void RaisePropertyChanged(string propertyName)
        {
            // Raise event
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// CheckPort
        /// </summary>
        /// <param name="port"></param>
        private int CheckPort(int port)
        {
            // Only unprivileged ports are accepted. For example, 80 returns -1 and 54330 goes on
            // to the listener check.
            if (port < 1024 || port > 65535)
            {
                return -1;
            }

            // Get global IP properties
            System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();

            // Only active TCP listeners count as "taken", so a port used solely by outgoing
            // connections or UDP still passes.
            if (properties.GetActiveTcpListeners().Any(p => p.Port == port))
            {
                return -1;
            }

            // Returns the port unchanged, so any result above zero means usable; CheckPort_Click
            // relies on that by testing port <= 0.
            return port;
        }

        /// <summary>
        /// CheckPort
        /// </summary>
        private int CheckPort()
        {
            // The candidates are tried in order and the first one with no active TCP listener
            // wins. If 54320 is busy and 54321 is free, 54321 is returned; if all three are busy,
            // the result is -1.
            int[] standartPorts = new int[3] { 54320, 54321, 54322 };
            System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();

            foreach (var port in standartPorts)
            {
                if (properties.GetActiveTcpListeners().Any(p => p.Port == port))
                {
                    continue;
                }

                return port;
            }
            return -1;
        }

        /// <summary>
        /// Window_Closing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancels any close attempt before setup has finished, including the Close call queued
            // after StartInstallation, if it ran early; once _finished is true the close goes
            // through.
            if (_finished == false)
            {
                MessageBox.Show(App.ProductName + " darf während der Installation von PostgreSQL nicht geschlossen werden!",
                    this.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// TextBox_PreviewTextInput
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digits, so setting Handled drops typed text that contains
            // anything other than 0-9.
            Regex regex = new Regex("[^0-9]+");
            // Any keystroke invalidates an earlier successful check: Assign is turned off and
            // Check turned back on, so the edited value must be checked again.
            btnAssign.IsEnabled = false;
            btnCheck.IsEnabled = true;
            e.Handled = regex.IsMatch(e.Text);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The base directory is the PostgreSQL installation that provides bin\pg_ctl.exe; the
        /// version is used only in log messages.
        /// </summary>
        public PostgresExistingInstallationDialog(string baseDir, string pgVersion)
        {
            this.InitializeComponent();
            this.Title = App.ProductName + " - Einrichtung PostgreSQL Datenbank";
            PostgresBaseDirectory = baseDir;
            PostgresVersion = pgVersion;
        }

        /// <summary>
        /// Gets whether the installation was successful or not
        /// </summary>
        public bool InstallationSuccessful { get; set; }

        /// <summary>
        /// Gets the error code that was issued
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Set either automatically in Window_Loaded or by AssignPort_Click; StartInstallation
        /// writes it into postgresql.conf, the service registry, the firewall rule and the new
        /// connection string.
        /// </summary>
        public int PostgresPort { get; set; }

        public string PostgresVersion { get; set; }

        public string PostgresBaseDirectory { get; set; }

        /// <summary>
        /// Each of these bound properties raises PropertyChanged on every set, even when the value
        /// is unchanged, so the XAML bindings refresh.
        /// </summary>
        public bool IsPostgresIndeterminate
        {
            get => _isPostgreIndeterminate;
            set
            {
                _isPostgreIndeterminate = value;
                this.RaisePropertyChanged(nameof(IsPostgresIndeterminate));
            }
        }

        public double ProgressPostgres
        {
            get => _progressPostgres;
            set
            {
                _progressPostgres = value;
                this.RaisePropertyChanged(nameof(ProgressPostgres));
            }
        }

        public string Step
        {
            get => _step;
            set
            {
                _step = value;
                this.RaisePropertyChanged(nameof(Step));
            }
        }

        public Visibility ShowPortVisibility
        {
            get => _portVisibility;
            set
            {
                _portVisibility = value;
                RaisePropertyChanged(nameof(ShowPortVisibility));
            }
        }

        public Visibility ProgressVisibility
        {
            get => _progressVisibility;
            set
            {
                _progressVisibility = value;
                RaisePropertyChanged(nameof(ProgressVisibility));
            }
        }

        /// <summary>
        /// Window_Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only StartDownloadTools runs before the delay. It is synchronous, so the window
            // waits for both downloads before the three-second pause begins.
            Step = "Schritt 1: Initialisierung läuft.";
            if (App.IsData4Doc)
            {
                StartDownloadTools();
            }

            await Task.Delay(3000);

            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                LogEntryType.Start,
                "Check available port for PostgreSQL " + PostgresVersion +
                ".");
            // A result of -1 means all three default ports are in use, and the user must supply
            // one.
            int port = CheckPort();

            if (port == -1)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.InstallationProgress,
        LogEntryType.Start,
        "Can't find available port for PostgreSQL " + PostgresVersion + ". User must choose it himself.");
                // This path does not start the installation; it waits for the user to check and
                // assign a port, which starts it from AssignPort_Click.
                ShowPortDialog();
            }
            else
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.InstallationProgress,
                    LogEntryType.Start, string.Format("Available port for PostgreSQL {0} is {1}.", PostgresVersion, port));

                PostgresPort = port;
                IsPostgresIndeterminate = true;
                // ContinueWith runs whether StartInstallation succeeded or failed, and it needs
                // the Dispatcher because the continuation runs off the UI thread; _finished is
                // already true by then, so the close is not cancelled.
                await Task.Run(() => { StartInstallation(); }).ContinueWith(t =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.Close();
                    });
                });
            }

        }

        /// <summary>
        /// ShowPortDialog
        /// </summary>
        private void ShowPortDialog()
        {
            // The prompt names the same 1024–65535 range that CheckPort(int) enforces.
            Step = App.ProductName + " konnte keinen freien Port für PostgreSQL finden, bitte geben Sie einen zwischen 1024 - 65535 ein.";
            ShowPortVisibility = Visibility.Visible;
        }

        /// <summary>
        /// StartDownloadTools
        /// </summary>
        private void StartDownloadTools()
        {
            // Any failure is logged and swallowed, so a failed download never stops the database
            // setup. A failure in the first download skips the second.
            try
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Default,
            LogEntryType.Start, "Start downloading " + App.ProductName + " PostgreSQL tools.");

                // INIT
                var path = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), "uninstall");
                // Creates the "uninstall" folder under the installation path if it is missing; if
                // the folder already exists this does nothing.
                System.IO.Directory.CreateDirectory(path);


                // Uninstall tool
                var fileName = "UninstallPostgresql.exe";
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Default,
new LogEntryType(), "Start download " + fileName + ".");
                var client = new HttpClient();
                // The cast needs the request type that ReadFile is called on; ReadFile saves the
                // response to the given path.
                var request = (HttpRequest)client.CreateGetRequest(DownloadUrlUninstall);
                request.ReadFile(Path.Combine(path, fileName));
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Default,
new LogEntryType(), fileName + " was successfully downloaded.");

                // Uninstall powershell
                fileName = "DeleteRegData4Doc.ps1";
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Default,
new LogEntryType(), "Start download " + fileName + ".");
                // The second file is saved with a .ps1 name in the same folder, although its
                // download address names a different extension.
                var client2 = new HttpClient();
                var request2 = (HttpRequest)client2.CreateGetRequest(DownloadUrlPowershell);
                request2.ReadFile(Path.Combine(path, fileName));
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Default,
new LogEntryType(), fileName + " was successfully downloaded.");

                // END
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Default,
     LogEntryType.Start, "Downloading " + App.ProductName + " PostgreSQL tools finished.");
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Default,
       LogEntryType.Start, "Error on downloading PostgreSQL tools.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Default, ex);
            }
        }

        /// <summary>
        /// Starts the installation process
        /// </summary>
        private void StartInstallation()
        {
            // Runs on a thread-pool thread. Each of the four external steps runs only while
            // ErrorCode is still 0, so the first failing step skips all later ones.
            Step = "Schritt 2: PostgreSQL Instanz wird konfiguriert. Dieser Vorgang kann ein paar Minuten dauern.";

            // 1 Initialize PostgreSQL database instance
            var pgServerPath = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), "postgresql");
            // The data directory is built from the installation path, while pg_ctl.exe comes from
            // PostgresBaseDirectory; the two roots can differ.
            var dataPath = Path.Combine("postgresql", "data");
            var pgDataDirectory = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), dataPath);
            // Temporary password file that pg_ctl init reads through --pwfile; the finally block
            // deletes it whether or not setup succeeds.
            var pwPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRAVIO\\" + App.ProductName), "pg.txt");
            var pgConfPath = Path.Combine(pgDataDirectory, "postgresql.conf");
            // The temporary file is placed in the same folder as postgresql.conf, so File.Replace
            // works within one volume. The random eight-character part avoids clashing with an
            // existing file.
            var tempPath = Path.Combine(pgDataDirectory, "postgresql_" + Create.AlphaNumericString(8) + ".conf");

            try
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                               LogEntryType.Start,
                               "Start initializing " + App.ProductName + " instance in PostgreSQL " + PostgresVersion +
                               ".");


                // Add access rule
                PostgresSettings.AddAccessRule(pgServerPath);


                // Quoted when passed as FileName below, so an installation path with spaces still
                // starts the right executable.
                var pgCtlPath = Path.Combine(Path.Combine(PostgresBaseDirectory, "bin"), "pg_ctl.exe");
                // Writes the password in plain text, to be read by the pg_ctl init call below.
                File.WriteAllText(pwPath, PostgreSqlDataSource.Password);


                // Example of the result: init -D "C:\App\postgresql\data" -o "-U user -A
                // scram-sha-256 --pwfile \"C:\...\pg.txt\"". The escaped inner quotes keep paths with
                // spaces intact.
                var arguments = "init -D " + "\"" + pgDataDirectory + "\"" + " -o " +
                                "\"-U " + PostgreSqlDataSource.User + " -A scram-sha-256 " + "--pwfile " + "\\\"" + pwPath + "\\\"\"";

            // Step 1: pg_ctl init creates the data directory, with the superuser and password auth
            // method passed to initdb through -o.
            using (Process process = new Process())
                {
                    process.StartInfo.FileName = "\"" + pgCtlPath + "\"";
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    if (process.Start())
                    {
                        Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                            LogEntryType.Start, "Start executing step 1 with following parameters:");
                        Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                            LogEntryType.Start, pgCtlPath + " " + arguments);
                        process.WaitForExit();
                    }

                    // Any non-zero exit code from pg_ctl becomes the ErrorCode, which gates all
                    // later steps.
                    if (process.ExitCode == 0)
                    {
                        Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                            LogEntryType.Start, "Step 1 finished successfully.");
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.InstallationProgress,
                            LogEntryType.Start, "Step 1 was unsuccessful.");
                        ErrorCode = process.ExitCode;
                        InstallationSuccessful = false;
                    }
                    // Short pause after each external step, before the next one touches the same
                    // data directory or service.
                    Thread.Sleep(1000);
                }

                // 2 EditPostgreSQL configuration files
                if (ErrorCode == 0)
                {
                    // Step 2 only runs if init produced a data directory, which should contain
                    // postgresql.conf.
                    Step = "Schritt 3: Konfigurationen werden abgeschlossen. Bitte warten.";

                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                        LogEntryType.Start, "Start executing step 2.");

                    // Check  working postgres config file  existence
                    if (!File.Exists(pgConfPath))
                    {
                        MessageBox.Show("Konfigurationsdatei von PostgreSQL wurde nicht gefunden.",
                     "Konfigurationsdatei nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Warning);

                        // Caught by the general handler below, so ErrorCode becomes 1 after the
                        // user has seen the warning.
                        throw new FileNotFoundException(pgConfPath + " was not found.");
                    }

                    string[] lines = File.ReadAllLines(pgConfPath);

                    // Only the first commented-out "#listen_addresses" line is replaced, so the
                    // server listens on all interfaces. The loop stops at the "#port" line, so a
                    // listen_addresses line after it would stay unchanged. With PostgresPort 54321
                    // the port line becomes "port = 54321" followed by its comment.
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].StartsWith("#listen_addresses"))
                        {
                            lines[i] = "listen_addresses = '*'\t\t# what IP address(es) to listen on;";
                            continue;
                        }

                        if (lines[i].StartsWith("#port"))
                        {
                            lines[i] = "port = " + PostgresPort + "\t\t\t\t# (change requires restart)";
                            break;
                        }
                    }
                    // write into a temp  config file 
                    File.WriteAllLines(tempPath, lines);

                    // replace original config  file with temp one
                    File.Replace(tempPath, pgConfPath, null);

                    // Add host connection
                    PostgresSettings.AddHostConnection();
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                        LogEntryType.Start, "Step 2 finished successfully.");
                    Thread.Sleep(1000);
                }

                // 3 Register a Windows Service
                if (ErrorCode == 0)
                {
                    Step = "Schritt 4: PostgreSQL Windows-Dienst wird erstellt. Bitte warten.";
                    // Step 3 registers the data directory as a Windows service that starts
                    // automatically and runs as the NetworkService account.
                    arguments = "register -N " + "\"" + PostgreSqlDataSource.ServiceName + "\"" + " -D " + "\"" + pgDataDirectory + "\"" +
                                    " -S auto" + " -U " + "\"NT AUTHORITY\\NetworkService\"";

                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = ("\"" + pgCtlPath + "\"");
                        process.StartInfo.Arguments = arguments;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        if (process.Start())
                        {
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, "Start executing step 3 with following parameters:");
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, arguments);
                            process.WaitForExit();
                        }

                        if (process.ExitCode == 0)
                        {
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, "Step 3 finished successfully.");
                        }
                        else
                        {
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, "Step 3 was unsuccessful.");
                            ErrorCode = process.ExitCode;
                            InstallationSuccessful = false;
                        }
                        Thread.Sleep(1000);
                    }
                }

                // 4 Starts windows PostgreSQL Service
                if (ErrorCode == 0)
                {
                    Step = "Schritt 5: PostgreSQL Windows-Dienst wird gestartet. Bitte warten.";
                    // Step 4 starts the new service through cmd /c net start; the exit code of net
                    // start becomes the exit code checked below.
                    arguments = "/c \"net start " + PostgreSqlDataSource.ServiceName + "\"";

                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = "cmd.exe";
                        process.StartInfo.Arguments = arguments;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        if (process.Start())
                        {
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, "Start executing step 4 with following parameters:");
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, arguments);
                            process.WaitForExit();
                        }

                        if (process.ExitCode == 0)
                        {
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, "Step 4 finished successfully.");
                        }
                        else
                        {
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.InstallationProgress,
                                LogEntryType.Start, "Step 4 was unsuccessful.");
                            ErrorCode = process.ExitCode;
                            InstallationSuccessful = false;
                        }
                        Thread.Sleep(1000);
                    }
                }

                // The single place that sets success: true only if no earlier step stored a
                // non-zero ErrorCode.
                InstallationSuccessful = ErrorCode == 0;

                // 5 Finish configuration
                if (InstallationSuccessful)
                {
                    // Step 5 runs only after a successful start. Its calls are not gated one by
                    // one, so an exception from any of them lands in the catch blocks and marks
                    // setup as failed.
                    PostgreSqlDataSource.ChangeServiceDescription();

                    PostgreSqlDataSource.AddPortParameterToServiceRegistry(PostgresPort);
                    ProDataSource.AddPortParameterToProServiceRegistry(ProDataSource.GetProPort());
                    PostgreSqlDataSource.AddFirewallRule(PostgresPort, true);
                    PostgreSqlDataSource.CreateDatabase(PostgresPort);

                    // Set database datasource to postgresql
                    Config.Database.ConnectionStringMsSql = new SqlConnectionString(Config.Database.ConnectionString.Host,
                        Config.Database.ConnectionString.Username, Config.Database.ConnectionString.Password,
                        Config.Database.ConnectionString.Database, 0);

                    // From here on the application's main connection string points to the new
                    // PostgreSQL instance on the chosen port.
                    Config.Database.ConnectionString = new SqlConnectionString(PostgreSqlDataSource.Host,
                        PostgreSqlDataSource.User,
                        PostgreSqlDataSource.Password,
                        PostgreSqlDataSource.Database, PostgresPort);
                }
            }
            catch (Win32Exception cmEx)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.InstallationProgress,
                    LogEntryType.Start,
                    "Initializing of " + App.ProductName + " instance stopped with following error message: " +
                    cmEx.Message);
                // A Win32Exception comes, for example, from Process.Start when pg_ctl.exe cannot
                // be launched; its error code is stored instead of a process exit code.
                ErrorCode = cmEx.ErrorCode;
                InstallationSuccessful = false;
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.InstallationProgress,
                    LogEntryType.Start,
                    "Initializing of " + App.ProductName + " instance stopped with following error message: " + ex.Message);
                // Any other failure, such as a missing postgresql.conf or a failed file swap, is
                // reported with the generic code 1.
                ErrorCode = 1;
                InstallationSuccessful = false;
            }
            finally
            {
                // Delete password file
                File.Delete(pwPath);
                // Set last so that the Close queued by the continuation is no longer cancelled by
                // Window_Closing.
                _finished = true;
            }
        }
        #endregion

        private void CheckPort_Click(object sender, RoutedEventArgs e)
        {
            // Reads the typed text and runs the range and listener check; an out-of-range or
            // occupied port comes back as -1.
            int port = CheckPort(txbPort.Text.ToInt32OrDefault());
            if (port <= 0)
            {
                btnAssign.IsEnabled = false;
                MessageBox.Show("Angegebener Port ist nicht verfügbar, bitte einen anderen probieren.",
                    "Port-Prüfung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // After a successful check, Check is disabled and Assign enabled; editing the text
            // reverses this through the text handlers.
            btnCheck.IsEnabled = false;
            btnAssign.IsEnabled = true;
        }

        private void AssignPort_Click(object sender, RoutedEventArgs e)
        {
            // Uses the text as it stands, without checking again; it relies on Assign being
            // enabled only after CheckPort_Click accepted the current value.
            PostgresPort = txbPort.Text.ToInt32OrDefault();
            ShowPortVisibility = Visibility.Collapsed;
            ProgressVisibility = Visibility.Visible;
            IsPostgresIndeterminate = true;
            Log.Write(LogEntrySeverity.Debug, LogEntrySource.InstallationProgress,
       LogEntryType.Start, string.Format("User set following port for PostgreSQL {0}: {1}", PostgresVersion, PostgresPort));
            // Not awaited, so the click handler returns at once while setup runs in the
            // background; the window closes from the continuation when StartInstallation returns.
            Task.Run(() => { StartInstallation(); }).ContinueWith(t =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
            });
        }

        private void txbPort_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Blocks paste, copy and cut, so text can enter the port box only by typing, where
            // TextBox_PreviewTextInput filters out non-digits.
            if (e.Command == ApplicationCommands.Paste || e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
                e.Handled = true;
        }

        /// <summary>
        /// Also handles changes that raise no PreviewTextInput, such as Backspace or Delete, so the
        /// buttons are reset after any edit.
        /// </summary>
        private void txbPort_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            btnAssign.IsEnabled = false;
            btnCheck.IsEnabled = true;
            e.Handled = regex.IsMatch(txbPort.Text);
        }
    }
}
