using System;
using System.Globalization;
using System.Linq;
using GalsavanData.UserManagement.Entities;
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Lists the stored maintenance windows. A new window starts from the time and warning time
    /// typed here; PopupMaintenanceWindow then asks for its end, logout and admin login, checks
    /// overlaps and stores it.
    /// </summary>
    public sealed class PopupSettingsAdminMaintenanceWindowsViewModel : ViewModelBase
    {
        private GalsavanMaintenanceWindowCollection _MaintenanceWindows;
        private string _NewTitle;
        private string _NewDescription;
        private string _NewScheduledFor;
        /// <summary>
        /// This is the warning time proposed until the user types another one. It is copied to
        /// window.Timer on create.
        /// </summary>
        private int _NewWarningTime = 5;

        public PopupSettingsAdminMaintenanceWindows View { get; private set; }

        public Command RefreshMaintenanceWindowsCommand
        {
            get { return RegisterCommand(() => RefreshMaintenanceWindowsCommand, () => new Command(RefreshMaintenanceWindowsCommand_Execute)); }
        }

        public Command CreateMaintenanceWindowCommand
        {
            get { return RegisterCommand(() => CreateMaintenanceWindowCommand, () => new Command(CreateMaintenanceWindowCommand_Execute)); }
        }

        public Command<GalsavanMaintenance> EditMaintenanceWindowCommand
        {
            get { return RegisterCommand(() => EditMaintenanceWindowCommand, () => new Command<GalsavanMaintenance>(EditMaintenanceWindowCommand_Execute)); }
        }

        public GalsavanMaintenanceWindowCollection MaintenanceWindows
        {
            get { return _MaintenanceWindows; }
            set { Set(ref _MaintenanceWindows, value); }
        }

        public string NewTitle
        {
            get { return _NewTitle; }
            set { Set(ref _NewTitle, value); }
        }

        public string NewDescription
        {
            get { return _NewDescription; }
            set { Set(ref _NewDescription, value); }
        }

        /// <summary>
        /// Start as typed, "dd.MM.yyyy HH:mm:ss" or "dd.MM.yyyy HH:mm".
        /// </summary>
        public string NewScheduledFor
        {
            get { return _NewScheduledFor; }
            set { Set(ref _NewScheduledFor, value); }
        }

        public int NewWarningTime
        {
            get { return _NewWarningTime; }
            set { Set(ref _NewWarningTime, value); }
        }

        public PopupSettingsAdminMaintenanceWindowsViewModel(PopupSettingsAdminMaintenanceWindows view)
        {
            View = view;
            // This proposes the next full hour: at 14:37 it gives 15:00:00, and at 23:37 it gives
            // 00:00:00 of the next day. The format is one that the create command parses back.
            NewScheduledFor = DateTime.Now.AddHours(1).ToString("dd.MM.yyyy HH:00:00", CultureInfo.InvariantCulture);
        }

        private void RefreshMaintenanceWindowsCommand_Execute()
        {
            // Newest first, by StartTime.
            MaintenanceWindows = new GalsavanMaintenanceWindowCollection(Singletons.Session.UserManagementClient.GetMaintenanceWindows().OrderByDescending(window => window.StartTime));
        }

        private void EditMaintenanceWindowCommand_Execute(GalsavanMaintenance window)
        {
            // The command can fire with no row selected.
            if (window == null)
                return;
            var popup = PopupMaintenanceWindow.Edit(window.Id);
            // The list is reloaded only after a save. A cancelled edit leaves it unchanged.
            popup.HandleSaved(RefreshMaintenanceWindowsCommand_Execute);
            popup.Show();
        }

        private void CreateMaintenanceWindowCommand_Execute()
        {
            // Only these two exact patterns are accepted with invariant culture. A one-digit day
            // or hour fails, because dd and HH need two digits. Surrounding spaces are trimmed,
            // and null fails.
            if (!DateTime.TryParseExact(NewScheduledFor?.Trim(), new[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime startTime))
            {
                Dialog.Warning("Wartungsfenster", "Bitte geben Sie Datum und Uhrzeit im Format TT.MM.JJJJ HH:MM:SS ein.");
                return;
            }

            // Zero is accepted and means no warning lead.
            if (NewWarningTime < 0)
            {
                Dialog.Warning("Wartungsfenster", "Die Vorwarnzeit darf nicht negativ sein.");
                return;
            }

            var popup = PopupMaintenanceWindow.Create();
            var window = popup.ViewModel.MaintenanceWindow;
            window.StartTime = startTime;
            // The end defaults to one hour after the start. PopupMaintenanceWindow then lets the
            // user change it.
            window.EndTime = startTime.AddHours(1);
            window.Timer = NewWarningTime;

            // Title and description become separate lines, with blank parts dropped. " Update "
            // plus an empty description gives "Update". If both are blank, Message keeps the
            // popup's own value.
            string message = string.Join(Environment.NewLine, new[] { NewTitle, NewDescription }.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()));
            if (message.Length > 0)
                window.Message = message;

            // The fields are cleared only on save, so a cancelled create keeps the typed text.
            // NewScheduledFor and NewWarningTime are never reset.
            popup.HandleSaved(() =>
            {
                NewTitle = null;
                NewDescription = null;
                RefreshMaintenanceWindowsCommand_Execute();
            });
            popup.Show();
        }
    }
}
