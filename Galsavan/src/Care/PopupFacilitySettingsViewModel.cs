/*
 * View model behind a facility settings popup: it loads one facility, that facility's account
 * systems, a partner list and license figures, and sends facility edits back through the session's
 * care client. LoadData starts three requests through Async.Create, each with a busy indicator on
 * View, and reads the license figures directly; request results land in callbacks that fill the
 * bound properties and collections. The user counts are shared state: account-system loads sum
 * UsedUsers, the license read sets TotalUsers, and both recompute AvailableUsers, whose setter
 * recolors AvailableUsersColor. Account-system commands open other popups or delete on the server,
 * then reload the list so the counts are recalculated.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.Extensions;
using ValbeRia.Logging;

namespace Galsavan.Care
{
    /// <summary>
    /// Holds the popup's View so every request can show a busy indicator on it and Save can close
    /// it with a result.
    /// </summary>
    public sealed class PopupFacilitySettingsViewModel : ViewModelBase
    {
        // ═══════════════════════════════════════════════════════
        // Fields
        // ═══════════════════════════════════════════════════════

        private readonly string _facilityId;
        private CareFacility _Facility;
        private ObservableCollection<CareAccountSystem> _AccountSystems;
        private ObservableCollection<CarePartner> _Partners;
        private CareAccountSystem _SelectedAccountSystem;
        private string _LicenseName;
        private int _TotalUsers;
        private int _UsedUsers;
        /// <summary>
        /// Derived value, always assigned as TotalUsers minus UsedUsers rather than computed on
        /// read, so it is stale until one of the load paths reassigns it.
        /// </summary>
        private int _AvailableUsers;
        private Brush _AvailableUsersColor;

        // ═══════════════════════════════════════════════════════
        // View
        // ═══════════════════════════════════════════════════════

        /// <summary>
        /// Gets the view.
        /// </summary>
        public PopupFacilitySettings View { get; private set; }

        // ═══════════════════════════════════════════════════════
        // Commands
        // ═══════════════════════════════════════════════════════

        public Command RefreshAccountSystemsCommand { get { return RegisterCommand(() => RefreshAccountSystemsCommand, () => new Command(RefreshAccountSystemsCommand_Execute)); } }
        public Command AddAccountSystemCommand { get { return RegisterCommand(() => AddAccountSystemCommand, () => new Command(AddAccountSystemCommand_Execute)); } }
        /// <summary>
        /// Edit and delete receive the target system as the command parameter; their handlers
        /// ignore a null parameter.
        /// </summary>
        public Command<CareAccountSystem> EditAccountSystemCommand { get { return RegisterCommand(() => EditAccountSystemCommand, () => new Command<CareAccountSystem>(EditAccountSystemCommand_Execute)); } }
        public Command<CareAccountSystem> DeleteAccountSystemCommand { get { return RegisterCommand(() => DeleteAccountSystemCommand, () => new Command<CareAccountSystem>(DeleteAccountSystemCommand_Execute)); } }
        public Command RedistributeUsersCommand { get { return RegisterCommand(() => RedistributeUsersCommand, () => new Command(RedistributeUsersCommand_Execute)); } }

        // ═══════════════════════════════════════════════════════
        // Properties
        // ═══════════════════════════════════════════════════════

        public CareFacility Facility
        {
            get { return _Facility; }
            set { Set(ref _Facility, value); }
        }

        public ObservableCollection<CareAccountSystem> AccountSystems
        {
            get { return _AccountSystems; }
            set { Set(ref _AccountSystems, value); }
        }

        public ObservableCollection<CarePartner> Partners
        {
            get { return _Partners; }
            set { Set(ref _Partners, value); }
        }

        public CareAccountSystem SelectedAccountSystem
        {
            get { return _SelectedAccountSystem; }
            set { Set(ref _SelectedAccountSystem, value); }
        }

        public string LicenseName
        {
            get { return _LicenseName; }
            set { Set(ref _LicenseName, value); }
        }

        public int TotalUsers
        {
            get { return _TotalUsers; }
            set { Set(ref _TotalUsers, value); }
        }

        public int UsedUsers
        {
            get { return _UsedUsers; }
            set { Set(ref _UsedUsers, value); }
        }

        public int AvailableUsers
        {
            get { return _AvailableUsers; }
            set
            {
                // The color is recomputed on every assignment, so AvailableUsersColor is updated
                // whenever AvailableUsers is set.
                Set(ref _AvailableUsers, value);
                UpdateAvailableUsersColor();
            }
        }

        public Brush AvailableUsersColor
        {
            get { return _AvailableUsersColor; }
            set { Set(ref _AvailableUsersColor, value); }
        }

        // ═══════════════════════════════════════════════════════
        // Constructor
        // ═══════════════════════════════════════════════════════

        public PopupFacilitySettingsViewModel(PopupFacilitySettings view, string facilityId)
        {
            View = view;
            _facilityId = facilityId;

            // Empty instances give the bindings non-null targets before any data arrives; the
            // loaders clear and refill the collections rather than replacing them, so these same
            // instances stay bound.
            Facility = new CareFacility();
            AccountSystems = new ObservableCollection<CareAccountSystem>();
            Partners = new ObservableCollection<CarePartner>();
        }

        // ═══════════════════════════════════════════════════════
        // Data Loading
        // ═══════════════════════════════════════════════════════

        public void LoadData()
        {
            // LoadLicenseInformation is not routed through Async.Create. If it runs before the
            // account-system callback, it uses whatever UsedUsers holds at that moment, which is 0
            // on first open. The callback then recomputes the figure. Example: 10 included plus 2
            // additional users gives 12 available, and systems with 5 and 4 users later bring it
            // to 3.
            LoadFacility();
            LoadAccountSystems();
            LoadPartners();
            LoadLicenseInformation();
        }

        private void LoadFacility()
        {
            Async.Create(() => Singletons.Session.CareClient.GetFacility(_facilityId))
                .BusyIndicator(View)
                .Run(result =>
                {
                    // Facility is replaced only on Ok with a non-null facility; otherwise the
                    // empty placeholder from the constructor stays bound.
                    if (result.Status == Http.StatusCode.Ok && result.Facility != null)
                    {
                        Facility = result.Facility;
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Information,
                            $"Failed to load facility data. Status: {result.Status}");
                        Dialog.Error("Die Einrichtungsdaten konnten nicht geladen werden.");
                    }
                });
        }

        private void LoadAccountSystems()
        {
            Async.Create(() => Singletons.Session.CareClient.GetAccountSystems(_facilityId))
                .BusyIndicator(View)
                .Run(result =>
                {
                    // Clearing and zeroing happen before the status check, so a failed reload
                    // leaves an empty list with zero used users. This failure is logged only and
                    // shows no error dialog.
                    AccountSystems.Clear();
                    UsedUsers = 0;

                    if (result.Status == Http.StatusCode.Ok && result.Systems != null)
                    {
                        foreach (var system in result.Systems)
                        {
                            AccountSystems.Add(system);
                            // UsedUsers is raised once per added system, so each intermediate sum
                            // is assigned along the way.
                            UsedUsers += system.UserCount;
                        }
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Information,
                            $"Failed to load account systems. Status: {result.Status}");
                    }

                    // The result can be negative when systems hold more users than the license
                    // covers. For example, with a total of 0 and 3 users in use, it becomes -3 and
                    // the color turns red.
                    AvailableUsers = TotalUsers - UsedUsers;
                });
        }

        private void LoadPartners()
        {
            Async.Create(() => Singletons.Session.CareClient.GetPartners())
                .BusyIndicator(View)
                .Run(result =>
                {
                    // Partners are requested without the facility id, unlike the other loads.
                    Partners.Clear();

                    if (result.Status == Http.StatusCode.Ok && result.Partners != null)
                    {
                        foreach (var partner in result.Partners)
                        {
                            Partners.Add(partner);
                        }
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Information,
                            $"Failed to load partners. Status: {result.Status}");
                    }
                });
        }

        private void LoadLicenseInformation()
        {
            // Get license information from user config
            var userConfig = Singletons.Session.Current.User?.UiConfig;
            if (userConfig?.CareLicense != null)
            {
                var license = userConfig.CareLicense;
                LicenseName = license.LicenseName ?? "Unbekannte Lizenz";
                // License capacity is the included users plus all active additional users. For
                // example, 5 plus 3 gives 8.
                TotalUsers = license.IncludedUsers + license.TotalActiveAdditionalUsers;
                AvailableUsers = TotalUsers - UsedUsers;
            }
            else
            {
                // Without license data both figures are 0, which makes the color red. A later
                // account-system callback then sets AvailableUsers to minus the used count.
                LicenseName = "Keine Lizenzinformationen verfügbar";
                TotalUsers = 0;
                AvailableUsers = 0;
            }
        }

        private void UpdateAvailableUsersColor()
        {
            // The comparison is strict, so exactly zero available users also shows red.
            AvailableUsersColor = AvailableUsers > 0 ? Brushes.Green : Brushes.Red;
        }

        // ═══════════════════════════════════════════════════════
        // Public Methods
        // ═══════════════════════════════════════════════════════

        public void Save()
        {
            // Sends the whole bound Facility object together with the id. Only on Ok does the view
            // close with a true result. On failure it stays open with the user's edits intact.
            Async.Create(() => Singletons.Session.CareClient.UpdateFacility(Facility, _facilityId))
                .BusyIndicator(View)
                .Run(result =>
                {
                    if (result.Status == Http.StatusCode.Ok)
                    {
                        Dialog.Information("Erfolg", "Die Einrichtungsdaten wurden erfolgreich aktualisiert.");
                        View.Close(true);
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Information,
                            $"Failed to update facility. Status: {result.Status}");
                        Dialog.Error("Die Einrichtungsdaten konnten nicht aktualisiert werden.");
                    }
                });
        }

        // ═══════════════════════════════════════════════════════
        // Command Implementation
        // ═══════════════════════════════════════════════════════

        private void RefreshAccountSystemsCommand_Execute()
        {
            // Reloads only the systems and their user sum; TotalUsers from the license is not
            // reread.
            LoadAccountSystems();
        }

        private void AddAccountSystemCommand_Execute()
        {
            // Hands the refresh command to HandleSaved; running that command reloads the list and
            // the user counts.
            PopupAccountSystem.Create(_facilityId)
                .HandleSaved(RefreshAccountSystemsCommand)
                .Show();
        }

        private void EditAccountSystemCommand_Execute(CareAccountSystem system)
        {
            if (system == null) return;

            // Edit passes the existing system object to the child popup together with the facility
            // id.
            PopupAccountSystem.Edit(_facilityId, system)
                .HandleSaved(RefreshAccountSystemsCommand)
                .Show();
        }

        private void DeleteAccountSystemCommand_Execute(CareAccountSystem system)
        {
            if (system == null) return;

            // Nothing is sent unless the user confirms; choosing the cancel option leaves the list
            // untouched.
            if (Dialog.Confirmation("System löschen", "Möchten Sie dieses System wirklich löschen?", "Löschen", "Abbrechen"))
            {
                Async.Create(() => Singletons.Session.CareClient.DeleteAccountSystem(_facilityId, system))
                    .BusyIndicator(View)
                    .Run(result =>
                    {
                        if (result.Status == Http.StatusCode.Ok)
                        {
                            Dialog.Information("Erfolg", "Das System wurde erfolgreich gelöscht.");
                            // The list is reloaded from the server instead of removing the item
                            // locally, so UsedUsers and AvailableUsers reflect the deletion.
                            LoadAccountSystems();
                        }
                        else
                        {
                            Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Information,
                                $"Failed to delete account system. Status: {result.Status}");
                            Dialog.Error("Das System konnte nicht gelöscht werden.");
                        }
                    });
            }
        }

        private void RedistributeUsersCommand_Execute()
        {
            // Passes a reload callback to the redistribution popup, so user counts that it changes
            // can be summed again through LoadAccountSystems.
            PopupAccountSystemRedistribution.Create(() => LoadAccountSystems())
                .Show();
        }
    }
}
