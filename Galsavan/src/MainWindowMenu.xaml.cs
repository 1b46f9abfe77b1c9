using System;
using System.Windows;
using ObnoNix.Controls;
using ZalvoVel;
using ValbeRia.Logging;

namespace Galsavan
{
    /// <summary>
    /// The menu bar of the main window: patient, scan, notifications, user, settings, help and,
    /// in debug mode, debug.
    /// </summary>
    public partial class MainWindowMenu : SubControlBase
    {
        public MainWindowViewModel ViewModel => Singletons.ViewModels.MainWindow;

        public string LoginPassword
        {
            get => txtLoginPassword.Password;
            set => txtLoginPassword.Password = value;
        }

        public MainWindowMenu()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                    mnuDebug.Visibility = ApplicationBase.DebugMode ? Visibility.Visible : Visibility.Collapsed;
                    Singletons.Session.Current.OnLogin += Session_Changed;
                    Singletons.Session.Current.OnLogout += Session_Changed;
                    Session_Changed(this, EventArgs.Empty);
                }
                finally
                {
                    Singletons.Views.MainWindowMenu = this;
                }
            });
        }

        /// <summary>
        /// True when user name and password are given; otherwise shows the hint.
        /// </summary>
        public bool ValidateUserMenu()
        {
            bool isValid = !string.IsNullOrWhiteSpace(ViewModel.Login.UserName) && LoginPassword.Length > 0;
            txtLoginError.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;
            return isValid;
        }

        private void Session_Changed(object sender, EventArgs e)
        {
            Dispatch(() =>
            {
                bool isLoggedIn = Singletons.Session.Current.IsLoggedIn;
                pnlLoggedIn.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
                // Login.UserName is cleared after the login, so the name comes from the session.
                txtUserName.Text = Singletons.Session.Current.User?.UserName;
                pnlLoggedOut.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
                txtLoginError.Visibility = Visibility.Collapsed;
            });
        }

        private void btnScan_Click(object sender, RoutedEventArgs e)
        {
            // With clipboard scanning the plan is read from the clipboard, otherwise typed by the scanner.
            if (Config.Scanner.IsClipboardScanningEnabled)
                new PopupMedPlanClipboard().Show();
            else
                new PopupScan().Show();
        }
    }
}
