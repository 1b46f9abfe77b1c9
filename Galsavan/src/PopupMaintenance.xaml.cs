/*
 * Hosts the maintenance popup, pairs it with a PopupMaintenanceViewModel and exposes the password
 * box text. The open and close handlers publish the showing popup through the static Instance, and
 * closing also stops the view model's countdown timer.
 */
using System;
using System.Windows;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.UI;

namespace Galsavan
{
    public partial class PopupMaintenance : PopupBase
    {
        public static PopupMaintenance Instance { get; private set; }
        public PopupMaintenanceViewModel ViewModel { get; private set; }
        /// <summary>
        /// PasswordBox.Password is not bindable, so its text is read and written through this
        /// property.
        /// </summary>
        public string LoginPassword
        {
            get { return txtLoginPassword.Password; }
            set { txtLoginPassword.Password = value; }
        }

        public PopupMaintenance(GalsavanMaintenance maintenanceWindow)
        {
            // The view model exists before InitializeComponent loads the XAML, and
            // MaintenanceWindow is set afterwards.
            ViewModel = new PopupMaintenanceViewModel(this);
            
            InitializeComponent();
            ViewModel.MaintenanceWindow = maintenanceWindow;
        }

        private void PopupMaintenance_Opened(object sender, EventArgs e)
        {
            Instance = this;
        }
        private void PopupMaintenance_Closed(object sender, EventArgs e)
        {
            // Stopping the timer here keeps it from ticking for a popup that is no longer shown.
            ViewModel.CountdownTimer.Stop();
            Instance = null;
        }
    }
}
