/*
 * Shows the maintenance windows through the view model. The constructor refreshes the list once,
 * after InitializeComponent has created the window's controls.
 */
using System.Windows;

namespace Galsavan
{
    public partial class PopupSettingsAdminMaintenanceWindows : PopupBase
    {
        public PopupSettingsAdminMaintenanceWindowsViewModel ViewModel { get; private set; }

        public PopupSettingsAdminMaintenanceWindows()
        {
            ViewModel = new PopupSettingsAdminMaintenanceWindowsViewModel(this);

            InitializeComponent();
            
            // Load maintenance windows on startup
            ViewModel.RefreshMaintenanceWindowsCommand.Execute();
        }
    }
}
