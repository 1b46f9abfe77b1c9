/*
 * Edits one workstation record in a popup whose view model gets the view so its commands can set
 * the result and close it. A null argument means a new record with blank text fields, and an
 * existing record is copied field by field so the form edits the copy. Saving checks the name,
 * then creates or updates the record through the session's user management client and logs the
 * outcome. Callers read DialogResult from a Closed handler to decide whether anything changed.
 */
using System;
using System.Windows;

using ObnoNix;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.UI;
using ValbeRia;
using ValbeRia.Logging;

namespace Galsavan.Care
{
    public sealed partial class PopupCareWorkstationEdit
    {
        /// <summary>
        /// Set to true only after a successful save and to false by cancel, and stays null if the
        /// window is closed any other way.
        /// </summary>
        public bool? DialogResult { get; set; }

        public PopupCareWorkstationEdit(GalsavanWorkstation workstation = null)
        {
            InitializeComponent();
            DataContext = new PopupCareWorkstationEditViewModel(this, workstation);
        }
    }

    public sealed class PopupCareWorkstationEditViewModel : ObnoNix.Models.ViewModelBase
    {
        public PopupCareWorkstationEdit View { get; private set; }

        private GalsavanWorkstation _Workstation;
        private bool _IsNew;
        private bool _IsProcessing;

        public Command SaveCommand
        {
            get
            {
                return RegisterCommand(() => SaveCommand,
                    () => new Command(SaveCommand_Execute, CanSave));
            }
        }

        public Command CancelCommand
        {
            get
            {
                return RegisterCommand(() => CancelCommand,
                    () => new Command(CancelCommand_Execute));
            }
        }

        public GalsavanWorkstation Workstation
        {
            get { return _Workstation; }
            set { Set(ref _Workstation, value, nameof(Workstation)); }
        }

        public bool IsNew
        {
            get { return _IsNew; }
            set { Set(ref _IsNew, value, nameof(IsNew)); }
        }

        public bool IsProcessing
        {
            get { return _IsProcessing; }
            set { Set(ref _IsProcessing, value, nameof(IsProcessing)); }
        }

        public string DialogTitle => IsNew ? "Workstation hinzufügen" : "Workstation bearbeiten";

        public PopupCareWorkstationEditViewModel(PopupCareWorkstationEdit view, GalsavanWorkstation workstation = null)
        {
            View = view;
            // A null workstation is the only thing that marks the popup as new, and DialogTitle
            // and the create/update branch in SaveCommand_Execute both read this flag.
            IsNew = workstation == null;

            if (IsNew)
            {
                // Text fields start as empty strings rather than null, while Id and IsServer keep
                // their defaults.
                Workstation = new GalsavanWorkstation
                {
                    MachineName = string.Empty,
                    HardwareId = string.Empty,
                    ExtensionNumber = string.Empty,
                    Notes = string.Empty
                };
            }
            else
            {
                // Form bindings change this copy, so the caller's object stays unchanged if the
                // user cancels; only the listed fields are carried over.
                Workstation = new GalsavanWorkstation
                {
                    Id = workstation.Id,
                    MachineName = workstation.MachineName,
                    HardwareId = workstation.HardwareId,
                    ExtensionNumber = workstation.ExtensionNumber,
                    Notes = workstation.Notes,
                    IsServer = workstation.IsServer,
                    CareRefreshToken = workstation.CareRefreshToken,
                    UiConfig = workstation.UiConfig
                };
            }
        }

        private void SaveCommand_Execute()
        {
            // Stops a second save from starting while one is running; the flag is cleared in
            // finally, so every early return below also releases it.
            if (IsProcessing)
                return;

            IsProcessing = true;

            try
            {
                // A name of only whitespace, such as "  ", fails here, and the return leaves the
                // popup open for correction.
                if (string.IsNullOrWhiteSpace(Workstation.MachineName))
                {
                    Dialog.Warning("Fehler", "Bitte geben Sie einen Namen für die Workstation ein.");
                    return;
                }

                if (IsNew)
                {
                    // Create new workstation
                    Singletons.Session.UserManagementClient.CreateWorkstation(Workstation);
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.System,
                        LogEntryType.Normal, "Workstation created: " + Workstation.MachineName);
                }
                else
                {
                    // Update existing workstation
                    Singletons.Session.UserManagementClient.UpdateWorkstation(Workstation, true);
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.System,
                        LogEntryType.Normal, "Workstation updated: " + Workstation.MachineName);
                }

                // Set before Close so that Closed handlers, such as the reload in the management
                // popup, already see true.
                View.DialogResult = true;
                View.Close();
            }
            catch (Exception ex)
            {
                // Any failure from the client is logged and shown, and the popup stays open with
                // DialogResult unchanged so the user can try again.
                Log.Write(LogEntrySeverity.Error, LogEntrySource.System,
                    LogEntryType.Normal, "Error saving workstation");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.System, ex);
                Dialog.Error("Fehler beim Speichern der Workstation-Daten.");
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private bool CanSave()
        {
            // Keeps the save command disabled until a non-blank name is entered.
            return Workstation != null && !string.IsNullOrWhiteSpace(Workstation.MachineName);
        }

        private void CancelCommand_Execute()
        {
            View.DialogResult = false;
            View.Close();
        }
    }
}
