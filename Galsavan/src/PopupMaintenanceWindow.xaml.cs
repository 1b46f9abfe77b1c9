/*
 * A popup for creating or editing one maintenance window, shown to the user through its view
 * model's MaintenanceWindow entity. The Edit and Create factories are the only ways to build it:
 * Edit looks up an existing entry by id, and Create fills in defaults and sets IsCreate. Field
 * validation runs through a key-based handler. OnSave sends the entity to the user-management
 * client as a create or an update, refreshes the main window's maintenance list, closes the popup
 * and raises Saved.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ValbeRia.Entities;

namespace Galsavan
{
    public partial class PopupMaintenanceWindow : EditPopupBase
    {
        public PopupMaintenanceWindowViewModel ViewModel { get; private set; }

        /// <summary>
        /// Stays false until the Opened event fires, so checkbox events raised during setup leave
        /// CanAdminLogin as it was.
        /// </summary>
        private bool IsOpened;

        #region Constructors
        /// <summary>
        /// The view model is created before InitializeComponent, so it already exists while the
        /// XAML loads.
        /// </summary>
        private PopupMaintenanceWindow()
        {
            ViewModel = new PopupMaintenanceWindowViewModel(this);
            InitializeComponent();
        }

        private void PopupMaintenanceWindow_Opened(object sender, EventArgs e)
        {
            IsOpened = true;
        }
        #endregion

        #region Factory methods
        public static PopupMaintenanceWindow Edit(int maintenanceWindowId)
        {
            var result = new PopupMaintenanceWindow();
            result.ViewModel.MaintenanceWindow = result.ViewModel.MaintenanceWindows.FindById(maintenanceWindowId);
            return result;
        }

        public static PopupMaintenanceWindow Create()
        {
            // The defaults form a one-hour window, e.g. a currentTime of 10:15 gives 10:15 to
            // 11:15, with both Exit and CanAdminLogin on.
            var currentTime = DateTime.Now.GetPart(DateTimePart.Minute);
            return new PopupMaintenanceWindow()
            {
                IsCreate = true,
                ViewModel =
                {
                    MaintenanceWindow = new GalsavanMaintenance
                    {
                        StartTime = currentTime,
                        EndTime = currentTime.AddHours(1),
                        Exit = true,
                        CanAdminLogin = true,
                        Timer = 5,
                        Message = "Es müssen Wartungsarbeiten am System vorgenommen werden."
                    }
                }
            };
        }
        #endregion

        private void chkExit_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (IsOpened)
            {
                // After opening, toggling Exit copies its value into CanAdminLogin; the user can
                // still change CanAdminLogin separately afterwards.
                ViewModel.MaintenanceWindow.CanAdminLogin = ViewModel.MaintenanceWindow.Exit;
            }
        }

        #region Validation
        private void PopupMaintenanceWindow_Validate(object sender, ValidationEventArgs e)
        {
            // The StartTime and Message keys only check that a value is present. EndTime falls
            // through to the range checks below once it has a value. Any other key throws.
            switch (e.Key)
            {
                case "StartTime":
                    if (!DataValidation.Mandatory(ViewModel.MaintenanceWindow.StartTime))
                    {
                        e.ErrorMessage = "Datumsbereich ist ein Pflichtfeld";
                    }
                    return;

                case "EndTime":
                    if (!DataValidation.Mandatory(ViewModel.MaintenanceWindow.EndTime))
                    {
                        e.ErrorMessage = "Datumsbereich ist ein Pflichtfeld";
                        return;
                    }
                    break;

                case "Message":
                    if (!DataValidation.Mandatory(ViewModel.MaintenanceWindow.Message))
                    {
                        e.ErrorMessage = "Text ist ein Pflichtfeld";
                    }
                    return;

                default:
                    throw new ArgumentException(@"Validation key '" + e.Key + @"' not found.");
            }

            // The range checks run only for the EndTime key and only when StartTime is also set.
            if (DataValidation.Mandatory(ViewModel.MaintenanceWindow.StartTime))
            {
                if (!DataValidation.DateTimeRange(ViewModel.MaintenanceWindow.StartTime, ViewModel.MaintenanceWindow.EndTime, false))
                {
                    e.ErrorMessage = "Datumsbereich ist ungültig";
                    return;
                }

                // The other windows are compared with the current one, leaving out any that share
                // its Id, so an edited entry is not flagged for overlapping its own stored copy.
                if (DataValidation.Mandatory(ViewModel.MaintenanceWindow.StartTime) &&
                    !DataValidation.DateTimeRangeIntersectsNone(
                        ViewModel.MaintenanceWindow.StartTime,
                        ViewModel.MaintenanceWindow.EndTime,
                        ViewModel.MaintenanceWindows.Where(window => window.Id != ViewModel.MaintenanceWindow.Id).Select(window => new ZalvoVel.Mathematics.Range<DateTime>(window.StartTime.Value, window.EndTime.Value))))
                {
                    e.ErrorMessage = "Ein überschneidender Datumsbereich existiert bereits";
                }
            }
        }
        #endregion

        #region Overrides
        protected override void OnValidate()
        {
            // Focus passes through the start-time box and ends on the save button before Wellform
            // is called on the entity.
            this.txtStartTime.Focus();
            this.btnSave.Focus();
            ViewModel.MaintenanceWindow.Wellform();
        }

        protected override void OnSave()
        {
            // IsCreate is set only by the Create factory; a popup from Edit always takes the
            // update path.
            if (IsCreate)
            {
                Singletons.Session.UserManagementClient.CreateMaintenanceWindow(ViewModel.MaintenanceWindow);
            }
            else
            {
                Singletons.Session.UserManagementClient.UpdateMaintenanceWindow(ViewModel.MaintenanceWindow);
            }

            // The main window's list is refreshed after the server call, and only then does the
            // popup close and raise Saved.
            Singletons.ViewModels.MainWindow.Maintenance.RefreshMaintenanceWindows();

            Close();
            this.RaiseSaved();
        }

        protected override IEnumerable OnGetState()
        {
            // These six values make up the popup's state, in a fixed order.
            yield return ViewModel.MaintenanceWindow.StartTime;
            yield return ViewModel.MaintenanceWindow.EndTime;
            yield return ViewModel.MaintenanceWindow.Exit;
            yield return ViewModel.MaintenanceWindow.CanAdminLogin;
            yield return ViewModel.MaintenanceWindow.Timer;
            yield return ViewModel.MaintenanceWindow.Message;
        }
        #endregion
    }
}
