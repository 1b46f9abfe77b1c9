using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObnoNix;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.UI;
using ValbeRia.Logging;

namespace Galsavan.Care
{
    /// <summary>
    /// The view model for the PopupCareSessionManagement view.
    /// </summary>
    public sealed class PopupCareSessionManagementViewModel : ObnoNix.Models.ViewModelBase
    {
        /// <summary>
        /// Gets the refresh sessions command.
        /// </summary>
        public Command RefreshSessionsCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.RefreshSessionsCommand,
                    () => new Command(RefreshSessionsCommand_Execute));
            }
        }

        /// <summary>
        /// Gets the delete session command.
        /// </summary>
        public Command<GalsavanWorkstationSession> DeleteSessionCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.DeleteSessionCommand,
                    () => new Command<GalsavanWorkstationSession>(
                        DeleteSessionCommand_Execute,
                        session => session != null));
            }
        }

        /// <summary>
        /// Gets the assigned view.
        /// </summary>
        public PopupCareSessionManagement View { get; private set; }

        private ObservableCollection<GalsavanWorkstationSession> _Sessions;
        private GalsavanWorkstationSession _SelectedSession;
        private int _MaxAllowedSessions;
        private int _ActiveSessionCount;
        private bool _IsRefreshing;

        /// <summary>
        /// List of all sessions.
        /// </summary>
        public ObservableCollection<GalsavanWorkstationSession> Sessions
        {
            get => _Sessions;
            set => base.Set(ref _Sessions, value, nameof(Sessions));
        }

        /// <summary>
        /// Currently selected session.
        /// </summary>
        public GalsavanWorkstationSession SelectedSession
        {
            get => _SelectedSession;
            set => base.Set(ref _SelectedSession, value, nameof(SelectedSession));
        }

        /// <summary>
        /// Maximum allowed sessions based on license.
        /// </summary>
        public int MaxAllowedSessions
        {
            get => _MaxAllowedSessions;
            set => base.Set(ref _MaxAllowedSessions, value, nameof(MaxAllowedSessions));
        }

        /// <summary>
        /// Current number of active sessions.
        /// </summary>
        public int ActiveSessionCount
        {
            get => _ActiveSessionCount;
            set => base.Set(ref _ActiveSessionCount, value, nameof(ActiveSessionCount));
        }

        /// <summary>
        /// Indicates if data is currently being refreshed.
        /// </summary>
        public bool IsRefreshing
        {
            get => _IsRefreshing;
            set => base.Set(ref _IsRefreshing, value, nameof(IsRefreshing));
        }

        /// <summary>
        /// Indicates if the dialog can be closed (session count within limit).
        /// </summary>
        public bool IsCloseable => ActiveSessionCount <= MaxAllowedSessions;

        /// <summary>
        /// Initializes a new instance of the PopupCareSessionManagementViewModel class.
        /// </summary>
        public PopupCareSessionManagementViewModel(PopupCareSessionManagement view)
        {
            View = view;
            Sessions = new ObservableCollection<GalsavanWorkstationSession>();
            LoadData();
        }

        /// <summary>
        /// Loads session data.
        /// </summary>
        public void LoadData()
        {
            // A call made while a load is running returns at once; it is not queued.
            if (IsRefreshing) return;
            
            IsRefreshing = true;
            
            // If a later call throws, the values already assigned stay, and IsCloseable is not
            // raised.
            try
            {
                // Load sessions
                var sessions = Singletons.Session.UserManagementClient.GetSessions();
                // The list is replaced rather than updated in place, and SelectedSession is not
                // reset here.
                this.Sessions = new ObservableCollection<GalsavanWorkstationSession>(sessions.OrderByLastLoginDateDescending());
                
                // Load max allowed sessions
                MaxAllowedSessions = Singletons.Session.UserManagementClient.GetMaxAllowedSessions(Config.ViewState.CurrentUiConfig);
                
                // Load active session count
                ActiveSessionCount = Singletons.Session.UserManagementClient.GetActiveSessionCount();
                
                // Update state
                base.RaisePropertyChanged(nameof(IsCloseable));
            }
            catch (Exception ex)
            {
                // The exception is logged and shown, not rethrown, so a failed load during
                // construction does not stop the dialog from being created.
                Log.Write(LogEntrySeverity.Error, LogEntrySource.WPF, LogEntryType.General, "Error loading session data");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.WPF, ex);
                Dialog.Error("Fehler beim Laden der Sitzungsdaten.");
            }
            finally
            {
                // The flag is cleared even after a failure, so later refreshes are not blocked.
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Refresh sessions command execution.
        /// </summary>
        private void RefreshSessionsCommand_Execute()
        {
            LoadData();
        }

        /// <summary>
        /// Delete session command execution.
        /// </summary>
        private void DeleteSessionCommand_Execute(GalsavanWorkstationSession session)
        {
            // The command's can-execute check already rejects null; this also covers direct calls.
            if (session == null) return;
            
            // A session without a workstation is named "Unbekannt" in the prompt. Nothing is
            // deleted unless the dialog is confirmed.
            if (Dialog.Confirmation("Sitzung beenden", 
                $"Möchten Sie die Sitzung für die Workstation '{session.Workstation?.MachineName ?? "Unbekannt"}' wirklich beenden?\n\nDie Workstation wird bei der nächsten Anmeldung eine neue Sitzung starten, sofern noch Lizenzen verfügbar sind.", 
                "Ja", "Abbrechen"))
            {
                try
                {
                    Singletons.Session.UserManagementClient.DeleteSession(session.Id);
                    // Reloading updates the list, the active count and IsCloseable. LoadData
                    // handles its own errors, so the catch below only sees failures of
                    // DeleteSession.
                    LoadData(); // Refresh the list
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.WPF, LogEntryType.General, "Error deleting session");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.WPF, ex);
                    Dialog.Error("Fehler beim Löschen der Sitzung.");
                }
            }
        }
    }
}
