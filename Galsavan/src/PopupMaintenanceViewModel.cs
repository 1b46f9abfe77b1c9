using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Counts down to a maintenance window once a second. When the window starts and it logs
    /// users out, the application ends, unless an administrator logged in here while the window
    /// allows it.
    /// </summary>
    public sealed class PopupMaintenanceViewModel : ViewModelBase
    {
        private GalsavanMaintenance _MaintenanceWindow;
        private string _CountdownText;
        private string _LoginUserName;
        private bool _IsAdminLoggedIn;

        public PopupMaintenance View { get; private set; }

        public DispatcherTimer CountdownTimer { get; }

        public Command LoginCommand
        {
            get { return RegisterCommand(() => LoginCommand, () => new Command(LoginCommand_Execute)); }
        }

        public GalsavanMaintenance MaintenanceWindow
        {
            get { return _MaintenanceWindow; }
            set
            {
                Set(ref _MaintenanceWindow, value);
                // Refreshed at once so the text is right before the first tick.
                Refresh();
            }
        }

        public string CountdownText
        {
            get { return _CountdownText; }
            set { Set(ref _CountdownText, value); }
        }

        public string LoginUserName
        {
            get { return _LoginUserName; }
            set { Set(ref _LoginUserName, value); }
        }

        public bool IsAdminLoggedIn
        {
            get { return _IsAdminLoggedIn; }
            set { Set(ref _IsAdminLoggedIn, value); }
        }

        public PopupMaintenanceViewModel(PopupMaintenance view)
        {
            View = view;
            // A DispatcherTimer ticks on the UI thread, so Refresh may set bound properties and
            // shut the application down. The timer runs until the shutdown branch in Refresh stops
            // it.
            CountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            CountdownTimer.Tick += (sender, e) => Refresh();
            CountdownTimer.Start();
        }

        private void Refresh()
        {
            if (MaintenanceWindow == null)
                return;

            // The countdown before the window takes precedence over the window itself.
            if (MaintenanceWindow.IsTimerActive)
            {
                CountdownText = MaintenanceWindow.Exit
                    ? $"Die Anwendung wird in {MaintenanceWindow.TimerCountdownString} automatisch beendet."
                    : $"Die Wartungsarbeiten beginnen in {MaintenanceWindow.TimerCountdownString}.";
            }
            else if (MaintenanceWindow.IsActive)
            {
                CountdownText = $"Wartungsarbeiten von {MaintenanceWindow.TimeRangeString}";

                // An administrator already logged in stays when the window allows admin login.
                if (MaintenanceWindow.CanAdminLogin && IsAdmin(Singletons.Session.Current.User))
                    IsAdminLoggedIn = true;

                // The timer stops first so that a later tick does not call Shutdown again.
                if (MaintenanceWindow.Exit && !IsAdminLoggedIn)
                {
                    CountdownTimer.Stop();
                    Application.Current?.Shutdown();
                }
            }
            else
            {
                CountdownText = null;
            }
        }

        /// <summary>
        /// Only a user whose role grants an "Admin." privilege may log in, and only while the
        /// window allows admin login.
        /// </summary>
        private void LoginCommand_Execute()
        {
            // A missing window counts as one that does not allow admin login.
            if (MaintenanceWindow?.CanAdminLogin != true)
                return;

            string password = View.LoginPassword;
            GalsavanLogin login = Singletons.Session.UserManagementClient.Login(Singletons.Session.VidalClient, Singletons.Session.DataServiceClient, LoginUserName?.Trim(), password, Singletons.Session.Current.SetMedicAvailibility);

            // Any of these three results counts as a successful login.
            bool isSuccess = login.Result == GalsavanLoginResult.Success || login.Result == GalsavanLoginResult.SuccessWithoutRemoteAccess || login.Result == GalsavanLoginResult.FallbackSuccess;
            if (!isSuccess)
            {
                Dialog.Warning("Anmeldung", "Benutzername oder Passwort ist falsch.");
                return;
            }

            if (!IsAdmin(login.User))
            {
                Dialog.Warning("Anmeldung", "Während der Wartungsarbeiten können sich nur Administratoren anmelden.");
                return;
            }

            IsAdminLoggedIn = true;
            // A missing VidalUserId is passed as "0". The password is passed only for IsVidal
            // users.
            Singletons.Session.Current.Login(login.User, login.User.VidalUserId.GetValueOrDefault().ToString(), login.User.IsVidal ? password : null);
            Config.ViewState.UiConfig = login.User.UiConfig;

            // The entered name and password are cleared before the popup closes.
            LoginUserName = null;
            View.LoginPassword = "";
            View.Close();
        }

        private static bool IsAdmin(GalsavanUser user)
        {
            // The prefix "Admin." is matched case-sensitively. A null user or role list gives
            // false.
            return user?.Roles?.Any(role => role.PrivilegeNames.Any(privilege => privilege.StartsWith("Admin.", StringComparison.Ordinal))) == true;
        }
    }
}
