/*
 * Hosts the application's main ribbon window. It restores saved size, position and maximized
 * state, and writes them back as the window moves or resizes. On first load it runs startup in a
 * fixed order: single-instance and raw-input registration, config and service checks, update
 * reminders, registration or automatic login, and then loading of patient data passed on the
 * command line. It also assembles barcode-scanner keystrokes into one string on a polling thread.
 * Other code uses it to show dialogs, popups and tray balloons and to print PDFs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Galsavan.Helper;
using GalsavanData.DataService;
using GalsavanData.Update;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.IO.Interop;
using ZalvoVel.IO.Interop.RawInput;
using ZalvoVel.Mathematics;
using ZalvoVel.Text;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended;
using ZalvoVel.UI.Extensions;
using ValbeRia.Fhir;
using ValbeRia.IO;
using ValbeRia.Logging;
using ValbeRia.Sql;
using ObnoNix.Controls;

using IO = ValbeRia.IO.Interop;
using WindowsApplication = System.Windows.Application;
using Telerik.Windows.Controls;

namespace Galsavan {
    public partial class MainWindow : RibbonWindowBase {
        /// <summary>
        /// Win32 key-down message code, compared against RawKeyEventArgs.Message to tell key-down
        /// from key-up.
        /// </summary>
        private const uint WM_KEYDOWN = 0x0100;

        /// <summary>
        /// Holds no state of its own and always returns the shared singleton view model, so every
        /// handler below works on the same instance.
        /// </summary>
        public MainWindowViewModel ViewModel {
            get { return Singletons.ViewModels.MainWindow; }
        }

        /// <summary>
        /// Log.Method wraps the whole setup. The finally block registers this window in
        /// Singletons.Views even when setup throws, so other code can still reach it.
        /// </summary>
        public MainWindow() {
            Log.Method(LogEntrySource.UserInterface, () => {
                try {
                    // Created before InitializeComponent, so an exception window exists while the
                    // rest of the setup runs.
                    Singletons.Views.ExceptionWindow = new ExceptionWindow();
                    InitializeComponent();
                    Title = App.ProductName;
                    Uri iconUri = new Uri("pack://application:,,,/Resources/Icons/Galsavan.ico");
                    // OnLoad reads the icon fully at creation, and the same image is reused for
                    // the tray icon.
                    Icon = BitmapFrame.Create(iconUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    TaskbarIcon.IconSource = Icon;
                    TaskbarIcon.ToolTipText = Title;
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Restoring MainWindow viewstate.");
                    // Both size values must be saved before they are used. If either is missing,
                    // the 1300 × 700 default applies.
                    WindowState = Config.ViewState.MainWindow.IsMaximized ? WindowState.Maximized : WindowState.Normal;
                    if (Config.ViewState.MainWindow.Width.HasValue && Config.ViewState.MainWindow.Height.HasValue) {
                        Width = Config.ViewState.MainWindow.Width.Value;
                        Height = Config.ViewState.MainWindow.Height.Value;
                    }
                    else {
                        Width = 1300;
                        Height = 700;
                    }
                    // The bounds passed to MathEx.Map keep the horizontal range between 200 −
                    // Width and VirtualScreenWidth − 200. For a width of 1300 that is −1100 up to
                    // the screen width minus 200. The vertical range is 0 to VirtualScreenHeight −
                    // 200.
                    if (Config.ViewState.MainWindow.Left.HasValue && Config.ViewState.MainWindow.Top.HasValue) {
                        // Ensure window isn't placed outside current screen
                        Left = MathEx.Map(Config.ViewState.MainWindow.Left.Value, 200 - Width, SystemParameters.VirtualScreenWidth - 200);
                        Top = MathEx.Map(Config.ViewState.MainWindow.Top.Value, 0, SystemParameters.VirtualScreenHeight - 200);
                    }
                }
                finally {
                    Singletons.Views.MainWindow = this;
                }
            });
        }

        #region Raw Input Scanner

        /// <summary>
        /// Key of the last scanner key-down. Window_PreviewKeyDown swallows one matching WPF key
        /// event and then resets this to None.
        /// </summary>
        private Key RawInputIgnoreKey = Key.None;
        /// <summary>
        /// Shift state kept across raw-input events. Shift arrives as its own event before the key
        /// it modifies.
        /// </summary>
        private bool IsRawInputShiftKeyPressed;
        /// <summary>
        /// Characters collected since the last completed barcode. This and the next two fields are
        /// shared between the input handler and the polling thread.
        /// </summary>
        private string RawInputString;
        /// <summary>
        /// DateTime.MinValue means "no scan in progress", and the polling thread waits while it
        /// holds that value.
        /// </summary>
        private DateTime RawInputLastKeyPress;
        /// <summary>
        /// Non-null while a polling thread is running, so each burst of keys starts at most one
        /// thread from this handler.
        /// </summary>
        private Thread RawInputThread;

        /// <summary>
        /// Accepts a key only when raw input isn't paused and a scanner is configured. The key must
        /// also come from the configured scanner device, or come from any device while manual
        /// scanning is on, clipboard scanning is off and a PopupScan is open.
        /// </summary>
        private void RawInput_KeyPressed(object sender, RawKeyEventArgs e) {
            if (!App.IsRawInputPaused && Config.Scanner.ScannerName != null &&
                (e.DeviceName == Config.Scanner.ScannerName || (Config.Scanner.IsManualScanningEnabled && !Config.Scanner.IsClipboardScanningEnabled && PopupPresenter.FindPopup<PopupScan>() != null))) {
                if (e.Message == WM_KEYDOWN) {
                    // Stored so the normal WPF key event for this same key can be swallowed in
                    // Window_PreviewKeyDown.
                    RawInputIgnoreKey = KeyInterop.KeyFromVirtualKey(e.VKey);
                }
                // Shift's down/up state decides how later keys are turned into characters.
                if (e.VKey == Virtual_Key.VK_SHIFT) {
                    IsRawInputShiftKeyPressed = e.Message == WM_KEYDOWN;
                }
                if (e.Message == WM_KEYDOWN) {
                    // Each scanned key-down closes any open dialog, stamps the time, and appends
                    // the character with the current Shift state applied.
                    DialogPresenter.CloseDialog();
                    RawInputLastKeyPress = DateTime.Now;
                    RawInputString += e.AsString(IsRawInputShiftKeyPressed);
                    ViewModel.IsScanningBarcode = true;
                }

                if (RawInputThread is null) {
                    // Polls every 100 ms. Once 500 ms pass without a key-down, the collected
                    // string is taken as the barcode. So the barcode is handed on roughly 500–600
                    // ms after the last key.
                    RawInputThread = ThreadFactory.StartThread(() => {
                        string barcode = null;
                        while (barcode is null) {
                            // The MinValue check keeps the thread waiting until a first key-down
                            // has been stamped.
                            if (RawInputLastKeyPress != DateTime.MinValue && DateTime.Now - RawInputLastKeyPress > TimeSpan.FromMilliseconds(500)) {
                                // Timeout occured and end char wasn't received in RawInputString. Try it anyways
                                barcode = RawInputString.Trim();
                                ViewModel.IsScanningBarcode = false;
                                // Resetting the string and timestamp here starts the next scan
                                // from empty.
                                RawInputString = null;
                                RawInputLastKeyPress = DateTime.MinValue;
                            }
                            Thread.Sleep(100);
                        }
                        // Cleared before dispatching, so a key arriving during processing starts a
                        // new polling thread.
                        RawInputThread = null;
                        // ProcessScannerInput runs on the UI thread because the view model is
                        // bound to the window.
                        Dispatch(() => {
                            ViewModel.ProcessScannerInput(barcode);
                        });
                    }, App.HandleException);
                }
            }
        }

        #endregion

        /// <summary>
        /// Restores the saved maximized or normal state, because a window that was hidden or
        /// minimized would otherwise come back in its old state.
        /// </summary>
        public void ActivateWindow() {
            Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "MainWindow activated.");
            Show();
            WindowState = Config.ViewState.MainWindow.IsMaximized ? WindowState.Maximized : WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The balloon keeps appearing on every minimize to tray until the config flag is set. The
        /// loaded bundle is cleared before the window hides.
        /// </summary>
        public void MinimizeToTray() {
            if (!Config.ViewState.CurrentUiConfig.TaskbarIconBalloonConfirmed) {
                ShowBalloon(App.ProductName + " läuft im Hintergrund. Klicken Sie hier, um diese Nachricht zu verbergen.");
            }
            ViewModel.PatientModel.ClearBundle();
            Hide();
        }

        public DialogResult ShowDialog(Dialog dialog) {
            return DialogPresenter.ShowDialog(dialog);
        }

        public void ShowPopup(PopupBase popup) {
            PopupPresenter.ShowPopup(popup);
        }

        public void ShowBalloon(string message) {
            TaskbarIcon.ShowBalloonTip(App.ProductName ?? "", message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        /// <summary>
        /// Printing is not started here. It starts in PdfPrinter_DocumentLoaded once the viewer has
        /// loaded the new source.
        /// </summary>
        public void PrintPdf(byte[] pdfFile) {
            var source = DocumentHelper.CreatePdfDocumentSource(pdfFile);
            source.Loaded += PdfPrinter_DocumentLoaded;
            PdfPrinter.DocumentSource = source;
        }

        private void PdfPrinter_DocumentLoaded(object sender, EventArgs e) {
            // Print PDF after document has been loaded
            ThreadFactory.StartThread(() => {
                // Each attempt executes the viewer's print command on the UI thread and then waits
                // one second. The attempt is handed to CSharp.Retry with the value 10.
                CSharp.Retry(() => {
                    Dispatch(() => {
                        PdfPrinter.CommandDescriptors.PrintCommandDescriptor.Command.Execute(null);
                    });
                    Thread.Sleep(1000); // Wait for print dialog to show
                }, 10);
            }, App.HandleException);
        }

        /// <summary>
        /// Does nothing for a null or empty version. Otherwise it installs and waits on a
        /// background thread, and the finally block unlocks the application whether the install
        /// succeeds or throws.
        /// </summary>
        public void InstallPro(string proVersion, string proPath) {
            if (!proVersion.IsNullOrEmpty()) {
                ThreadFactory.StartThread(() => {
                    try {
                        UpdateInstallation.InstallPro(null, null, proVersion, proPath, null);
                        UpdateInstallation.WaitPro();
                    }
                    finally {
                        UpdateInstallation.LockApplication(false);
                    }
                });
            }
        }

        /// <summary>
        /// Startup order matters here. The window is registered for single-instance and raw input
        /// first, config validity is checked before any service use, and command-line data is
        /// loaded last so it can wait for an automatic login.
        /// </summary>
        private void Window_LoadedOnce(object sender, RoutedEventArgs e) {
            Log.Method(LogEntrySource.UserInterface, () => {
                try {
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Registering MainWindow for SingleInstance.");
                    App.SingleInstance.RegisterWindow(this);

                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Registering RawInput.");
                    // From here on, scanner keys reach RawInput_KeyPressed.
                    App.RawInput = new RawInput();
                    App.RawInput.RegisterWindow(this, true);
                    App.RawInput.KeyPressed += RawInput_KeyPressed;

                    // Set when the auto-login starts and reset in its continuation.
                    // LoadCommandLineBundle and LoadErpData skip while it is true, so the calls at
                    // the end of this method are deferred to the login continuation when the login
                    // is still running.
                    bool autoLoginExecuting = false;

                    // Ensure zero focus on buttons by removing tooltips
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Adjusting MainWindow button panel.");
                    // The panel is raised to z-index 1, and each of its buttons is made
                    // non-focusable.
                    var buttonPanel = this.FindChild<StackPanel>(UITreeType.VisualTree, child => child.Name == "buttonPanel");
                    if (buttonPanel is not null) {
                        Panel.SetZIndex(buttonPanel, 1);
                        foreach (var button in buttonPanel.Children.OfType<ButtonBase>()) {
                            button.Focusable = false;
                            if (button is RadToggleButton) {
                                // On toggle buttons the tooltips sit on the grids inside the child
                                // named "Content". Those are cleared, and the loop moves on
                                // without touching the button's own tooltip.
                                foreach (var grid in button.FindChild<Grid>(UITreeType.VisualTree, child => child.Name == "Content").Children.OfType<Grid>()) {
                                    grid.ToolTip = null;
                                }
                                continue;
                            }
                            button.ToolTip = null;
                        }
                    }

                    // The working area in pixels is divided by DPI and multiplied by 96 to get
                    // device-independent units. For example, 2880 px at 144 DPI gives 1920. The
                    // minimum size is lowered to this value so the window can always fit the
                    // primary screen.
                    MinWidth = Math.Min(MinWidth, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / ApplicationBase.Session.DesktopDpi.Width * 96);
                    MinHeight = Math.Min(MinHeight, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / ApplicationBase.Session.DesktopDpi.Height * 96);

                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Closing SplashScreen.");
                    App.SplashScreen.Close(TimeSpan.FromMilliseconds(500));

                    if (ApplicationBase.DebugMode) {
                        ZalvoVel.IO.Desktop.RefreshSystemTray();
                    }
                    // Topmost brings the window in front of other windows at startup, and
                    // Window_ContentRendered clears it again.
                    Topmost = true;
                    Show();
                    Activate();
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "MainWindow created.");
                    Log.Write(LogEntrySeverity.Info, LogEntrySource.UserInterface, LogEntryType.Action, "Startup time: " + (int)(DateTime.Now - Log.FirstEntryTimeStamp!).Value.TotalMilliseconds);
                    if (Config.IsServerConfigInvalid || Config.IsUserConfigInvalid) {
                        // Only the names of the invalid files are kept. They are joined with ", "
                        // and " und " into the message, and then the application shuts down.
                        string[] invalidFiles = new[] {
                            Config.IsServerConfigInvalid ? "'config.ini'" : null,
                            Config.IsUserConfigInvalid ? "'userconfig.ini'" : null,
                        }.ExceptNull().ToArray();
                        Log.Write(LogEntrySeverity.Info, LogEntrySource.Misc, LogEntryType.Action, "Invalid config files, showing error message.");
                        Dialog.Show(new Dialog("Konfigurationsdatei ungültig",
                            new DialogTextBlock(Wording.JoinStrings(", ", " und ", invalidFiles) + " ist ungültig. Bitte korrigieren Sie Fehler in der Konfiguration und starten Sie " + App.ProductName + " neu."),
                            new DialogButton("Beenden")));
                        WindowsApplication.Current.Shutdown();
                    }
                    else {
                        if (Singletons.Session.Current.DataServiceAvailability != DataServiceClientAvailability.Available) {
                            Log.Write(LogEntrySeverity.Info, LogEntrySource.Misc, LogEntryType.Action, "Data service connection error, showing error message.");
                            new PopupDataServiceError().Show();
                        }

                        // Update checks, registration and automatic login all need both a
                        // successful database test and an available data service.
                        if (Singletons.Session.Current.DatabaseStatus == SqlConnectionTestResult.Success && Singletons.Session.Current.DataServiceAvailability == DataServiceClientAvailability.Available) {
                            ThreadFactory.StartThread(() => { // In background as UpdateService may be restarted
                                // The release-date reminders run only if fetching update
                                // information did not throw.
                                if (CSharp.Try(() => {
                                    MainWindowViewModel.GetUpdateInformation(out _, out _, out _);
                                })) {
                                    // check app update
                                    Dispatch(() => {
                                        if (Config.App.UpdateReleaseDate.HasValue) {
                                            // The app may be used for 42 days after the update
                                            // release date. Released 30.5 days ago gives
                                            // ceil(11.5) = 12 days left, which shows the countdown
                                            // warning. Released 45 days ago gives −3, which marks
                                            // the update as required.
                                            int remindDays = (int)Math.Ceiling(42 - (DateTime.Now - Config.App.UpdateReleaseDate.Value).TotalDays);
                                            if (remindDays <= 0 || App.IsInstantAppUpdateSimulationEnabled) {
                                                ViewModel.Update.IsUpdateRequired = true;
                                                Dialog.Warning("Software Update", App.ProductName + " ist nicht mehr aktuell.\r\nBitte installieren Sie das Update über das Menü Verwaltung - Software Update.");
                                            }
                                            else if (remindDays < 14) {
                                                Dialog.Warning("Software Update", $"{App.ProductName} ist nicht mehr aktuell. Die Nutzung der aktuellen Version ist nur noch für {remindDays} Tage möglich.\r\n\r\nBitte installieren Sie das Update über das Menü Verwaltung - Software Update.");
                                            }
                                        }
                                    });

                                    // check pro update
                                    if (CSharp.Try<DateTime?>(() => GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.ProMeso, Config.Update.UpdateBranch)) is DateTime proReleaseDate) {
                                        Dispatch(() => {
                                            // Same scheme with 49 days, counted from the drug
                                            // database date to the pro release date. A release 40
                                            // days after the database date gives 9 days left and a
                                            // warning. A release 50 days after gives −1 and marks
                                            // the update as required.
                                            int remindDays = (int)Math.Ceiling(49 - (proReleaseDate - DataLookup.ProMetaData.DatabaseDrugDate).TotalDays);
                                            if (remindDays <= 0 || App.IsInstantDataUpdateSimulationEnabled) {
                                                ViewModel.Update.IsUpdateRequired = true;
                                                Dialog.Warning("Software Update", "Die Arzneimitteldatenbank ist nicht mehr aktuell.\r\nBitte installieren Sie das Update über das Menü Verwaltung - Software Update.");
                                            }
                                            else if (remindDays < 14) {
                                                Dialog.Warning("Software Update", "Die Arzneimitteldatenbank ist nicht mehr aktuell. Die Nutzung der aktuellen Version ist nur noch für " + remindDays + " Tage möglich.\r\n\r\nBitte installieren Sie das Update über das Menü Verwaltung - Software Update.");
                                            }
                                        });
                                    }
                                }
                            }, App.HandleException);

                            // Registration is offered only for an empty database outside the Diga,
                            // emergency and Valdaza modes, and only when online.
                            if (Singletons.Session.Current.IsDatabaseEmpty && !Config.App.IsDigaMode && !Config.App.IsEmergency && !Config.App.IsValdaza) {
                                if (IO.IsOnline(Config.App.SkipOnlineCheck)) {
                                    // No database set up, show registration popup
                                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Database is empty, showing register popup.");
                                    try {
                                        // Data4Care builds get the care registration popup, and
                                        // all others get the first-action popup. A failure to show
                                        // either is logged as a warning and does not abort
                                        // startup.
                                        if (App.IsData4Care) {
                                            new Care.PopupRegisterCare().Show();
                                        }
                                        else {
                                            new PopupFirstActionAfterInstall().Show();
                                        }
                                    }
                                    catch (Exception ex) {
                                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.UserInterface, LogEntryType.Action, "Show register popup raised an exception.");
                                        Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UserInterface, ex);
                                    }
                                }
                                else {
                                    Log.Write(LogEntrySeverity.Notice, LogEntrySource.UserInterface, LogEntryType.Action, "Database is empty, but can't show register popup, because computer is offline.");
                                }
                            }
                            else if (Config.App.LastLogin is not null) {
                                Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Automatically logging in user.");
                                // LastLogin holds the user name before ':' and the encrypted
                                // password after it.
                                string[] user = Config.App.LastLogin!.Split(':');
                                string password = StaticEncryption.DecryptString(user[1]);
                                // Set before Create, so the calls at the end of this handler
                                // already skip while the login runs.
                                autoLoginExecuting = true;
                                Async.Create(() => {
                                    return Singletons.Session.UserManagementClient.Login(Singletons.Session.VidalClient, Singletons.Session.DataServiceClient, user[0], password, Singletons.Session.Current.SetMedicAvailibility);
                                })
                                .BusyIndicator(BusyIndicator)
                                .Run((login) => {
                                    autoLoginExecuting = false;
                                    // Both Vidal results still count as a login, so the user works
                                    // with local data.
                                    if (login.Result.EqualsAny(GalsavanLoginResult.Success, GalsavanLoginResult.VidalReloginRequired, GalsavanLoginResult.VidalServerUnreachable)) {
                                        Singletons.Session.Current.Login(login.User, login.User.VidalUserId.GetValueOrDefault().ToString(), login.User.IsVidal ? password : null);
                                        Config.ViewState.UiConfig = login.User.UiConfig;
                                        if (login.User.IsVidal && login.Result == GalsavanLoginResult.VidalServerUnreachable) {
                                            // A login without Vidal authentication is allowed for
                                            // 90 days after the last Vidal login. For example,
                                            // 85.2 days since that login gives ceil(4.8) = 5 days.
                                            Dialog.Warning("Anmeldung", "Der Vidal Server konnte nicht erreicht werden.\r\nEine Anmeldung ohne Vidal Authentifizierung ist für weitere " + (int)Math.Ceiling(90 - (DateTime.Now - login.User.VidalLoginTimeStamp!.Value).TotalDays) + " Tage möglich.");
                                        }

                                        // Check for users to be activated
                                        GalsavanUserCollection users = Singletons.Session.UserManagementClient.GetUsers();
                                        // A user counts as pending activation when a license was
                                        // ordered but is not complete. This applies to the current
                                        // user as well as to others.
                                        bool activateOtherUser = users.Any(u => u.VidalGuid != Singletons.Session.Current.User.VidalGuid && u.UiConfig.LicenseWasOrdered && !u.UiConfig.LicenseComplete);
                                        bool activateSelf = users.Any(u => u.VidalGuid == Singletons.Session.Current.User.VidalGuid && u.UiConfig.LicenseWasOrdered && !u.UiConfig.LicenseComplete);
                                        bool userToActivate = activateOtherUser || activateSelf;

                                        // The license hint is shown only to Vidal users without an
                                        // active license outside palliative, emergency and Diga
                                        // modes. It is not shown if the hint was skipped or any
                                        // user is pending activation.
                                        if (!Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsDigaMode && Singletons.Session.Current.User.IsVidal && !Config.ViewState.UiConfig.License.IsActive && !Config.ViewState.UiConfig.SkipLicenseHint && !userToActivate) {
                                            new PopupLicenseHint().Show();
                                        }
                                    }
                                    else if (login.Result == GalsavanLoginResult.InvalidCredentials) {
                                        // Clearing the stored login stops the next start from
                                        // retrying the same credentials. The user menu opens for a
                                        // manual login.
                                        Config.App.LastLogin = null;
                                        Dialog.Warning("Anmeldung", "Benutzername oder Passwort ist ungültig bzw. wurde geändert. Melden Sie sich bitte neu an.");
                                        Singletons.ViewModels.MainWindow.Menu.IsMenuUserOpen = true;
                                    }
                                    // Called here with autoLoginExecuting already reset to false,
                                    // so the handed-over patient data is loaded once, after the
                                    // login, whatever its result.
                                    LoadCommandLineBundle(autoLoginExecuting);
                                    // The palliative activation popup and the medic-unavailable
                                    // popup are checked only after the automatic login has
                                    // finished.
                                    LoadErpData(autoLoginExecuting);

                                    if (App.IsPalliativeActivation && !Config.App.IsPalliative) {
                                        new PopupPalliativeActivation().Show();
                                    }

                                    if (!Singletons.Session.Current.IsMedicAvailable) {
                                        new PopupMedicNotAvailable().Show();
                                    }
                                });
                            }
                            // This else-if shows at most one activation popup, and emergency takes
                            // precedence over Valdaza.
                            if (App.IsEmergencyActivation && !Config.App.IsEmergency) {
                                new PopupEmergencyActivation().Show();
                            }
                            else if (App.IsValdazaActivation && !Config.App.IsValdaza) {
                                new PopupValdazaActivation().Show();
                            }
                        }
                    }

                    // Shown when a current policy version is set and the accepted version differs
                    // from it, including when nothing has been accepted yet.
                    if (Config.App.PrivacyPolicyCurrentVersion is not null && Config.App.PrivacyPolicyAcceptedVersion != Config.App.PrivacyPolicyCurrentVersion) {
                        new PopupPrivacy().Show();
                    }
                    ThreadFactory.StartThread(() => {
                        Thread.Sleep(1000); // Wait until user logged in
                        Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "Stopping multicore JIT profiling.");
                        // A null profile name stops multicore JIT profiling. The one-second delay
                        // lets startup and the automatic login be recorded first.
                        ProfileOptimization.StartProfile(null);
                    }, App.HandleException);
                    Log.LogMethodExceptions = false;
                    App.IsMainWindowLoaded = true;
                    // While an automatic login is still running, the flag is true and both calls
                    // return at once. The login continuation repeats them afterwards.
                    LoadCommandLineBundle(autoLoginExecuting);
                    LoadErpData(autoLoginExecuting);
                }
                finally {
                    // In the finally block, so the maintenance window is allowed even when startup
                    // throws.
                    ViewModel.Maintenance.CanShowMaintenanceWindow = true;
                }
            });
        }

        /// <summary>
        /// Closing is refused while the data service is being installed. When MinimizeToTray is 2,
        /// closing hides to the tray instead of closing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            if (ViewModel.Update.IsInstallingDataService) {
                e.Cancel = true;
                return;
            }
            // The value 2 also satisfies the ">= 1" check in Window_StateChanged, so that setting
            // sends both minimize and close to the tray.
            if (Config.ViewState.CurrentUiConfig.MinimizeToTray == 2) {
                e.Cancel = true;
                MinimizeToTray();
                return;
            }
            ViewModel.PatientModel.ClearBundle();
        }

        private void Window_Closed(object sender, EventArgs e) {
            Log.Write(LogEntrySeverity.Debug, LogEntrySource.UserInterface, LogEntryType.Action, "MainWindow closed.");
        }

        private void Window_Activated(object sender, EventArgs e) {
            ViewModel.RaiseActivated();
        }

        private void Window_Deactivated(object sender, EventArgs e) {
            ViewModel.RaiseDeactivated();
        }

        private void Window_StateChanged(object sender, EventArgs e) {
            // The minimized state is not stored, so the next restore keeps the last maximized or
            // normal choice.
            if (WindowState != WindowState.Minimized) {
                Config.ViewState.MainWindow.IsMaximized = WindowState == WindowState.Maximized;
            }
            // Minimizing hides to the tray when MinimizeToTray is 1 or more, unless the data
            // service is being installed.
            if (WindowState == WindowState.Minimized && Config.ViewState.CurrentUiConfig.MinimizeToTray >= 1 && !ViewModel.Update.IsInstallingDataService) {
                MinimizeToTray();
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Only the normal-state size is saved, so restoring from maximized returns to the
            // user's own size.
            if (WindowState == WindowState.Normal) {
                Config.ViewState.MainWindow.Width = (int)Width;
                Config.ViewState.MainWindow.Height = (int)Height;
            }
            ViewModel.RaiseSizeChanged();
        }

        private void Window_LocationChanged(object sender, EventArgs e) {
            // Positions at or below −30000, or with either coordinate exactly −8, are not saved.
            // Such values never overwrite the stored location.
            if (WindowState == WindowState.Normal && Top > -30000 && Left > -30000 && Top != -8 && Left != -8) {
                Config.ViewState.MainWindow.Left = (int)Left;
                Config.ViewState.MainWindow.Top = (int)Top;
            }
            ViewModel.RaiseLocationChanged();
        }

        private void Window_ContentRendered(object sender, EventArgs e) {
            // Clears the startup Topmost once content has rendered, so the window stops staying
            // above others.
            Topmost = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Swallows one WPF key event that matches the last scanner key, so scanned characters
            // don't also reach the focused control.
            if (e.Key == RawInputIgnoreKey) {
                e.Handled = true;
                RawInputIgnoreKey = Key.None;
            }
        }

        private void TaskbarIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e) {
            // Clicking the balloon sends "ConfirmBalloon" to the view model's taskbar command.
            ViewModel.TaskbarCommand.Execute("ConfirmBalloon");
        }

        private void LoadCommandLineBundle(bool autoLoginExecuting)
        {
            // Skipped for Data4Care builds, when no bundle id was passed, and while an automatic
            // login is running.
            if (!App.IsData4Care && App.CommandLineBundleId is not null && !autoLoginExecuting) {
                string comment = !App.CommandLineBundleUrl.IsNullOrEmpty() ? " and url " + App.CommandLineBundleUrl : "";
                if (!App.CommandLineBundleLogin.IsNullOrEmpty())
                {
                    comment += " and login " + App.CommandLineBundleLogin;
                }
                if (!App.CommandLineBundlePassword.IsNullOrEmpty())
                {
                    // The password itself is never logged, only that one was passed.
                    comment += " and password xxx";
                }
                // The login flag in the connection data is true whenever a login string was
                // passed, even an empty one.
                ViewModel.PatientModel.SetBundle(App.CommandLineBundleId, new FhirConnectionData(App.CommandLineBundleUrl, App.CommandLineBundleLogin is not null, App.CommandLineBundleLogin, App.CommandLineBundlePassword));
                Log.Write(LogEntrySeverity.Info, LogEntrySource.UserInterface, LogEntryType.Action, "Window_LoadedOnce: Execute SetBundle function with data " + App.CommandLineBundleId + " " + comment + " ");
                // Pulls the window to the front unless config asks to keep it in the background
                // during data transfer.
                if (!Config.App.KeepWindowInBackgroundOnPVSDataTransfer) {Galsavan.Helper.WindowHelper.EnsureWindowOnTop(this);}
            }
        }

        private void LoadErpData(bool autoLoginExecuting)
        {
            // Same guards as LoadCommandLineBundle, applied to the ERP JSON file path passed at
            // startup.
            if (!App.IsData4Care && App.ErpDataJsonFileFullName is not null && !autoLoginExecuting)
            {
                ViewModel.PatientModel.SetErpData(App.ErpDataJsonFileFullName);
                Log.Write(LogEntrySeverity.Info, LogEntrySource.UserInterface, LogEntryType.Action, "Window_LoadedOnce: Execute SetErpData function with data " + App.ErpDataJsonFileFullName + " ");
                if (!Config.App.KeepWindowInBackgroundOnPVSDataTransfer) { Galsavan.Helper.WindowHelper.EnsureWindowOnTop(this); }
            }
        }
    }
}
