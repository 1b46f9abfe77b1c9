/*
 * Warns that the session limit is reached and binds to itself so the XAML can show MaxSessions.
 * The user can either open session management, after which a session is created for this
 * workstation if the limit now allows it and the warning closes, or shut down the whole
 * application.
 */
using Telerik.Windows.Controls;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Interaction logic for PopupCareSessionLimitWarning.
    /// </summary>
    public partial class PopupCareSessionLimitWarning : EditPopupBase
    {
        public int MaxSessions { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PopupCareSessionLimitWarning(int maxSessions)
        {
            this.MaxSessions = maxSessions;
            this.DataContext = this;
            this.InitializeComponent();
        }

        private void BtnSessionManagement_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var popup = new Care.PopupCareSessionManagement();
            // The limit is checked again only after the management popup closes, so sessions ended
            // there are counted; if creation is still not allowed, this warning stays open.
            popup.Closed += (s, args) =>
            {
                // Test after "optimistic" close of popup
                if (Singletons.Session.UserManagementClient.CanCreateNewSession(Config.ViewState.CurrentUiConfig))
                {
                    Singletons.Session.UserManagementClient.CreateOrUpdateSessionForWorkstation(Singletons.Session.Current.Workstation, Config.ViewState.CurrentUiConfig);
                    this.Close();
                }
            };
            popup.Show();
        }

        private void BtnExit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
