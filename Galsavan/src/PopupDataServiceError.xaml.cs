/*
 * Offers a command that restarts a Windows service through an elevated cmd.exe running net stop
 * and then net start, and then shows a two-minute progress countdown. The handler launches the
 * process, logs any launch exception, sets IsRestarting and starts a background thread. That
 * thread updates RestartProgress once a second through the dispatcher. After 120 steps it asks the
 * main window's view model to run its restart command on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using ObnoNix;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended.Controls;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class PopupDataServiceError : PopupBase
    {
        #region Properties
        /// <summary>
        /// RegisterCommand gets the property expression and a factory that binds a new Command to
        /// RestartServicePlatformCommand_Execute.
        /// </summary>
        public Command RestartServicePlatformCommand
        {
            get
            {
                return RegisterCommand<Command>(() => RestartServicePlatformCommand,
                    () => new Command(RestartServicePlatformCommand_Execute));
            }
        }
        #endregion


        #region Fields: Backing Fields
        private bool _IsRestarting;
        private double _RestartProgress;
        #endregion

        #region Property Accessors
        public bool IsRestarting
        {
            get
            {
                return _IsRestarting;
            }
            set
            {
                Set(ref _IsRestarting, value, () => IsRestarting);
            }
        }

        public double RestartProgress
        {
            get
            {
                return _RestartProgress;
            }
            set
            {
                Set(ref _RestartProgress, value, () => RestartProgress);
            }
        }
        #endregion


        #region Constructors
        public PopupDataServiceError()
        {
            InitializeComponent();
            // The popup is its own binding source, so the XAML reaches IsRestarting,
            // RestartProgress and the command here, and Set raises their change notifications.
            DataContext = this;
        }
        #endregion


        #region Event and Command Handlers
        private void RestartServicePlatformCommand_Execute()
        {
            // try to restart service with admin privileges
            try
            {
                string Command = "net stop GALRAVIO-Pharmindex-Pro-data4doc & net start GALRAVIO-Pharmindex-Pro-data4doc";
                // With /c, cmd runs the line and exits, and & runs net start even when net stop
                // fails. The runas verb asks Windows for elevation, which works only with
                // UseShellExecute set.
                ProcessStartInfo StartInfo = new ProcessStartInfo("cmd.exe", $"/c \"{Command}\"")
                {
                    WindowStyle     = ProcessWindowStyle.Hidden,
                    CreateNoWindow  = true,
                    UseShellExecute = true,
                    Verb            = "runas" // This makes the process run as admin
                };
                Process.Start(StartInfo);
            }
            catch (Exception ex)
            {
                // Launch failures, such as a declined elevation prompt, are logged as warnings and
                // not rethrown.
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.GalsavanAppData, LogEntryType.Text,
                    "Exception caught while user tried to restart GALRAVIO-Pharmindex-Pro-data4doc: Restart command failed.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.GalsavanAppData, ex);
            }

            // start progress timer
            IsRestarting = true;
            // The countdown starts even when the launch failed, and exceptions on this thread go
            // to App.HandleException.
            ThreadFactory.StartThread(() =>
            {
                for (int i = 0; i < 120; i++)
                {
                    // Integer arithmetic, so i = 60 gives 6000 / 120 = 50 and the last step, i =
                    // 119, gives 99.
                    Dispatch(() => RestartProgress = i * 100 / 120);
                    Thread.Sleep(1000);  // assuming service needs about 120 seconds to restart
                }

                // try to close application (this is last resort to get rid of this extremely error-prone popup)
                // force normal closing in UI tread context
                Singletons.Views.MainWindow.Dispatch(() => Singletons.ViewModels.MainWindow.RestartCommand.Execute(false));
            }, App.HandleException);
        }
        #endregion
    }
}
