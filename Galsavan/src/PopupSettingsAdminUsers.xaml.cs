/*
 * Sets up a popup that creates its view model, loads users, roles and business units through its
 * refresh commands, then selects an enabled tab.
 */
using System.Windows;
using System.Windows.Controls;
using GalsavanData;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended;
using ZalvoVel.UI.Extended.Extensions;

namespace Galsavan
{
    public partial class PopupSettingsAdminUsers : PopupBase
    {
        public PopupSettingsAdminUsersViewModel ViewModel { get; private set; }

        public PopupSettingsAdminUsers()
        {
            // Built before InitializeComponent and given this popup, so it already exists when the
            // markup's elements are created.
            ViewModel = new PopupSettingsAdminUsersViewModel(this);

            InitializeComponent();

            ViewModel.RefreshUsersCommand.Execute();
            ViewModel.RefreshRolesCommand.Execute();
            ViewModel.RefreshBusinessUnitsCommand.Execute();

            tabMain.SelectItem(tab => tab.IsEnabled);
        }
    }
}
