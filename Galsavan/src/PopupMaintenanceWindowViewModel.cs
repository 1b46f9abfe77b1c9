using GalsavanData.UserManagement.Entities;
using ObnoNix.Models;

namespace Galsavan
{
    /// <summary>
    /// The maintenance window being edited, and all stored windows for the overlap check.
    /// </summary>
    public sealed class PopupMaintenanceWindowViewModel : ViewModelBase
    {
        private GalsavanMaintenance _MaintenanceWindow;

        public PopupMaintenanceWindow View { get; private set; }

        public GalsavanMaintenanceWindowCollection MaintenanceWindows { get; private set; }

        public GalsavanMaintenance MaintenanceWindow
        {
            get { return _MaintenanceWindow; }
            set { Set(ref _MaintenanceWindow, value); }
        }

        public PopupMaintenanceWindowViewModel(PopupMaintenanceWindow view)
        {
            View = view;
            // The windows are read once, when the popup is created. Windows stored after that are
            // not part of the overlap check.
            MaintenanceWindows = Singletons.Session.UserManagementClient.GetMaintenanceWindows();
        }
    }
}
