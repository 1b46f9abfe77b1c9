/*
 * Lists the workstations returned by the session's user management client and offers refresh, add,
 * edit and delete actions on them. Add and edit open the edit popup without blocking and reload
 * the list only when that popup closes with DialogResult true. Delete refuses workstations marked
 * as server, asks for confirmation, deletes by Id and reloads. LoadData is the single path that
 * fills the list, guarded by IsRefreshing against running twice at once.
 */
using System;
using System.Collections.ObjectModel;

using ObnoNix;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.UI;
using ValbeRia;
using ValbeRia.Logging;

namespace Galsavan.Care
{
    public sealed partial class PopupCareWorkstationManagement
    {
        public PopupCareWorkstationManagement()
        {
            InitializeComponent();
            DataContext = new PopupCareWorkstationManagementViewModel(this);
        }
    }

    public sealed class PopupCareWorkstationManagementViewModel : ObnoNix.Models.ViewModelBase
    {
        public PopupCareWorkstationManagement View { get; private set; }

        private ObservableCollection<GalsavanWorkstation> _Workstations;
        private GalsavanWorkstation _SelectedWorkstation;
        private bool _IsRefreshing;

        public Command RefreshWorkstationsCommand
        {
            get
            {
                return RegisterCommand(() => RefreshWorkstationsCommand,
                    () => new Command(RefreshWorkstationsCommand_Execute));
            }
        }

        public Command<GalsavanWorkstation> EditWorkstationCommand
        {
            get
            {
                return RegisterCommand(() => EditWorkstationCommand,
                    () => new Command<GalsavanWorkstation>(EditWorkstationCommand_Execute, workstation => workstation != null));
            }
        }

        public Command<GalsavanWorkstation> DeleteWorkstationCommand
        {
            get
            {
                return RegisterCommand(() => DeleteWorkstationCommand,
                    () => new Command<GalsavanWorkstation>(DeleteWorkstationCommand_Execute, workstation => workstation != null));
            }
        }

        public Command AddWorkstationCommand
        {
            get
            {
                return RegisterCommand(() => AddWorkstationCommand,
                    () => new Command(AddWorkstationCommand_Execute));
            }
        }

        public ObservableCollection<GalsavanWorkstation> Workstations
        {
            get { return _Workstations; }
            set { Set(ref _Workstations, value, nameof(Workstations)); }
        }

        public GalsavanWorkstation SelectedWorkstation
        {
            get { return _SelectedWorkstation; }
            set { Set(ref _SelectedWorkstation, value, nameof(SelectedWorkstation)); }
        }

        public bool IsRefreshing
        {
            get { return _IsRefreshing; }
            set { Set(ref _IsRefreshing, value, nameof(IsRefreshing)); }
        }

        public PopupCareWorkstationManagementViewModel(PopupCareWorkstationManagement view)
        {
            View = view;
            // Gives the bindings an empty list first, so the list is not null even if the load
            // below fails; the load runs synchronously, so its error dialog can appear before the
            // popup is shown.
            Workstations = new ObservableCollection<GalsavanWorkstation>();
            LoadData();
        }

        public void LoadData()
        {
            // Ignores a load request while another is still in progress.
            if (IsRefreshing)
                return;

            IsRefreshing = true;
            try
            {
                var workstations = Singletons.Session.UserManagementClient.GetWorkstations();
                // Replaces the whole collection instead of changing it in place, so the binding is
                // told through the Workstations property; if the client call throws, the previous
                // list stays.
                Workstations = new ObservableCollection<GalsavanWorkstation>(workstations);
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.System,
                    LogEntryType.Normal, "Error loading workstation data");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.System, ex);
                Dialog.Error("Fehler beim Laden der Workstation-Daten.");
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        private void RefreshWorkstationsCommand_Execute()
        {
            LoadData();
        }

        private void AddWorkstationCommand_Execute()
        {
            var editPopup = new PopupCareWorkstationEdit();
            // The handler is attached before Show because Show returns at once, so the reload
            // happens later when the popup closes, and only after a successful save.
            editPopup.Closed += (s, e) =>
            {
                if (editPopup.DialogResult == true)
                {
                    LoadData();
                }
            };
            editPopup.Show();
        }

        private void EditWorkstationCommand_Execute(GalsavanWorkstation workstation)
        {
            if (workstation == null)
                return;
                
            // The edit popup works on a copy, so this list item does not change until the reload
            // brings the saved data.
            var editPopup = new PopupCareWorkstationEdit(workstation);
            editPopup.Closed += (s, e) =>
            {
                if (editPopup.DialogResult == true)
                {
                    LoadData();
                }
            };
            editPopup.Show();
        }

        private void DeleteWorkstationCommand_Execute(GalsavanWorkstation workstation)
        {
            if (workstation == null)
                return;
                
            // Server workstations are rejected before any confirmation is asked.
            if (workstation.IsServer)
            {
                Dialog.Warning("Workstation löschen", 
                    "Die Workstation ist als Server konfiguriert und kann nicht gelöscht werden.");
                return;
            }

            var result = Dialog.Confirmation("Workstation löschen", 
                $"Möchten Sie die Workstation '{workstation.MachineName}' wirklich löschen?" +
                "\n\nDie Workstation kann sich nach dem Löschen nicht mehr mit dem System verbinden.",
                "Löschen", "Abbrechen");

            // Deletion goes ahead only when the confirmation call returns true.
            if (result)
            {
                try
                {
                    // The reload runs only after the delete succeeds; if the delete throws, the
                    // list keeps the old entry and the error is shown.
                    Singletons.Session.UserManagementClient.DeleteWorkstation(workstation.Id);
                    LoadData();
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.System,
                        LogEntryType.Normal, "Error deleting workstation");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.System, ex);
                    Dialog.Error("Fehler beim Löschen der Workstation.");
                }
            }
        }
    }
}
