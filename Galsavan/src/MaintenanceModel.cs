/*
 * Tracks maintenance windows. RefreshMaintenanceWindows loads the list from the user management
 * client and, if that fails, from a JSON cache file, which it updates when the list changes.
 * RefreshCurrent picks the first window that is active or counting down, builds the status Text
 * for it and shows a PopupMaintenance at most once per phase. The two shown-flags are shared by
 * RefreshCurrent and SessionLogout and decide whether a popup may appear again.
 * CanShowMaintenanceWindow is set from outside and gates only the popups, not Text.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObnoNix;
using GalsavanData;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.Entities;
using ValbeRia.Json;
using ValbeRia.Logging;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    public sealed class MaintenanceModel : ObservableObject
    {
        #region Fields

        private GalsavanMaintenanceWindowCollection _MaintenanceWindows;
        private GalsavanMaintenance                 _Current;
        private string                         _Text;
        private bool                           MaintenanceTimerPopupShown;
        private bool                           MaintenancePopupShown;
        private PopupMaintenance               _Popup;

        #endregion

        #region Properties

        public GalsavanMaintenanceWindowCollection MaintenanceWindows
        {
            get => _MaintenanceWindows;
            set => Set(ref _MaintenanceWindows, value);
        }

        public GalsavanMaintenance Current
        {
            get => _Current;
            set => Set(ref _Current, value);
        }

        public string Text
        {
            get => _Text;
            set => Set(ref _Text, value);
        }

        public bool CanShowMaintenanceWindow { get; set; }

        public PopupMaintenance Popup => _Popup;

        #endregion

        #region Public Methods

        public void RefreshMaintenanceWindows()
        {
            // The cache is read before the service call so that the fresh result can be compared
            // with it below.
            string    path = Storage.AppDataDirectory("cache\\database", "MaintenanceWindows.json");
            string    cached = File.Exists(path) ? File.ReadAllText(path) : null;
            string    json;

            try
            {
                MaintenanceWindows = Singletons.Session.UserManagementClient.GetMaintenanceWindows();
            }
            catch (Exception e_)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.WcfService, message: "Retrieving maintenance window list failed. Reading from cache.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Application, e_);
                // With no cache file, MaintenanceWindows keeps whatever value it had before this
                // call.
                if (cached == null)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.WcfService, message: "Retrieving maintenance window list from cache failed.");
                }
                else
                {
                    MaintenanceWindows = JSerialize.Deserialize<GalsavanMaintenanceWindowCollection>(cached);
                }
            }

            // The file is rewritten only when the serialized text differs, so an unchanged list or
            // a fallback to the cache causes no write. Write errors are logged and not rethrown.
            json = JSerialize.Serialize(MaintenanceWindows, formatted: true);
            if (json != cached)
            {
                try
                {
                    Log.Write(LogEntrySeverity.Informational, LogEntrySource.Application, message: $"Updating cache: MaintenanceWindows.json");
                    File.WriteAllText(path, json);
                    Log.Write(LogEntrySeverity.Informational, LogEntrySource.Application, message: $"Cache updated: MaintenanceWindows.json");
                }
                catch (Exception e_)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Application, message: $"Cache updated failed: MaintenanceWindows.json");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Application, e_);
                }
            }
        }

        public void RefreshCurrent()
        {
            // The first window in list order that is active or has a running timer wins; a null
            // list gives null.
            GalsavanMaintenance current = MaintenanceWindows?.FirstOrDefault(window => window.IsActive || window.IsTimerActive);

            if (!Equals(Current, current))
            {
                Current = current;
            }

            if (Current == null)
            {
                // With nothing pending, both flags are reset, so the next maintenance window shows
                // its popups again.
                MaintenanceTimerPopupShown = false;
                MaintenancePopupShown      = false;
                return;
            }

            // Timer text takes precedence over time-range text. Exit selects the wording that
            // announces automatic shutdown of the application.
            if (Current.IsTimerActive)
            {
                if (Current.Exit)
                {
                    Text = $": Anwendung wird in {Current.TimerCountdownString} automatisch beendet";
                }
                else
                {
                    Text = $": {Current.TimerCountdownString} verbleibend";
                }
            }
            else if (Current.IsActive)
            {
                Text = $": Wartungsarbeiten von {Current.TimeRangeString}";
            }
            else
            {
                Text = null;
            }

            if (CanShowMaintenanceWindow)
            {
                if (Current.IsTimerActive)
                {
                    if (!MaintenanceTimerPopupShown)
                    {
                        // The timer popup opens once per cycle, whether or not a PopupMaintenance
                        // is already open.
                        MaintenanceTimerPopupShown = true;
                        _Popup = new(Current);
                        _Popup.Show();
                    }
                }
                else if (Current.IsActive && !MaintenancePopupShown)
                {
                    // The flag is set even when an existing PopupMaintenance.Instance blocks a new
                    // popup, so this window is not retried on later refreshes.
                    MaintenancePopupShown = true;
                    if (PopupMaintenance.Instance == null)
                    {
                        _Popup = new(Current);
                        _Popup.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Resets both flags so that, after the next login, the popups for a window that is still
        /// pending appear again.
        /// </summary>
        public void SessionLogout()
        {
            MaintenanceTimerPopupShown = false;
            MaintenancePopupShown      = false;
        }

        #endregion
    }
}
