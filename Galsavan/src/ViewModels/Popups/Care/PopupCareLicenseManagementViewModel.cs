/*
 * Loads the signed-in user's care facility and license through the session's care client and
 * exposes them, plus flags derived from the license, to the popup view. LoadData is the single
 * refresh path. It fetches the facility first, then the license, and afterwards raises change
 * notifications for the computed flags. The three order commands open an order popup and reload
 * only when that popup reports an order. The three cancel commands confirm with the user, collect
 * a cancellation date, post a CareCancellation and reload on success. All commands read the
 * Facility and License last stored by LoadData.
 */
using System;
using System.Linq;
using ObnoNix.Models;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Logging;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using Galsavan.Care;

namespace Galsavan.ViewModels.Popups.Care
{
    /// <summary>
    ///     Provides a <see cref="PopupCareLicenseManagement"/> view with data.
    /// </summary>
    public sealed class PopupCareLicenseManagementViewModel : ViewModelBase
    {
        /// <summary>
        ///     Gets the <see cref="PopupCareLicenseManagement"/> view.
        /// </summary>
        public PopupCareLicenseManagement View { get; private set; }

        private CareFacility _Facility;
        private CareLicense _License;
        private bool _IsLoading;
        /// <summary>
        /// LoadData sets this to true when the license request answers that the license is waiting
        /// for activation; nothing in this class sets it back to false.
        /// </summary>
        private bool _IsLicenseWaitingForActivation;
        
        /// <summary>
        ///     Gets the command that changes the facility data.
        /// </summary>
        public Command ChangeFacilityCommand
        {
            // The base class receives the property expression and a factory that wraps the private
            // Execute handler; the same pattern backs every command property below.
            get { return base.RegisterCommand(() => this.ChangeFacilityCommand, () => new Command(this.ChangeFacilityCommand_Execute)); }
        }

        /// <summary>
        ///     Gets the command that orders a new license.
        /// </summary>
        public Command OrderLicenseCommand
        {
            get { return base.RegisterCommand(() => this.OrderLicenseCommand, () => new Command(this.OrderLicenseCommand_Execute)); }
        }

        /// <summary>
        ///     Gets the command that cancels the current license.
        /// </summary>
        public Command CancelLicenseCommand
        {
            get { return base.RegisterCommand(() => this.CancelLicenseCommand, () => new Command(this.CancelLicenseCommand_Execute)); }
        }

        /// <summary>
        ///     Gets the command that orders additional users.
        /// </summary>
        public Command OrderAdditionalUsersCommand
        {
            get { return base.RegisterCommand(() => this.OrderAdditionalUsersCommand, () => new Command(this.OrderAdditionalUsersCommand_Execute)); }
        }

        /// <summary>
        ///     Gets the command that cancels a specific additional user package.
        /// </summary>
        public Command<string> CancelAdditionalUsersCommand
        {
            // The string command parameter is the id of the user package and is handed straight to
            // CancelAdditionalUsersCommand_Execute.
            get { return base.RegisterCommand(() => this.CancelAdditionalUsersCommand, () => new Command<string>(this.CancelAdditionalUsersCommand_Execute)); }
        }

        /// <summary>
        ///     Gets the command that orders modules.
        /// </summary>
        public Command OrderModulesCommand
        {
            get { return base.RegisterCommand(() => this.OrderModulesCommand, () => new Command(this.OrderModulesCommand_Execute)); }
        }

        /// <summary>
        ///     Gets the command that cancels an individual module.
        /// </summary>
        public Command<string> CancelModuleCommand
        {
            // The string parameter is the id of a module, which the handler looks up among the
            // license's additional modules only.
            get { return base.RegisterCommand(() => this.CancelModuleCommand, () => new Command<string>(this.CancelModuleCommand_Execute)); }
        }

        /// <summary>
        ///     Gets or sets the care facility.
        /// </summary>
        public CareFacility Facility
        {
            get { return _Facility; }
            // Set raises a change only for Facility itself.
            set { base.Set(ref _Facility, value, nameof(Facility)); }
        }

        /// <summary>
        ///     Gets or sets the care license.
        /// </summary>
        public CareLicense License
        {
            get { return _License; }
            set { base.Set(ref _License, value, nameof(License)); }
        }

        /// <summary>
        ///     Gets a value indicating whether the data is currently loading.
        /// </summary>
        public bool IsLoading
        {
            get { return _IsLoading; }
            set { base.Set(ref _IsLoading, value, nameof(IsLoading)); }
        }
        
        /// <summary>
        ///     Gets or sets a value indicating whether the license is waiting for activation.
        /// </summary>
        public bool IsLicenseWaitingForActivation
        {
            get { return _IsLicenseWaitingForActivation; }
            set { base.Set(ref _IsLicenseWaitingForActivation, value, nameof(IsLicenseWaitingForActivation)); }
        }
        
        /// <summary>
        ///     Gets a value indicating whether the license can be canceled.
        /// </summary>
        public bool CanCancelLicense
        {
            // True only when a license is loaded, reports IsUnlocked, and has no pending
            // cancellation. For example, an unlocked license whose ExpirationDate is tomorrow
            // gives HasLicenseCancellation true, so this returns false.
            get { return (License?.IsUnlocked ?? false) && !HasLicenseCancellation; }
        }
        
        /// <summary>
        ///     Gets a value indicating whether the license has been canceled.
        /// </summary>
        public bool HasLicenseCancellation
        {
            // A non-null ExpirationDate later than now counts as a pending cancellation; a null or
            // past date gives false. The value is computed against DateTime.Now on each read, so
            // it can change without a property-changed notification.
            get { return (License?.ExpirationDate != null && License.ExpirationDate > DateTime.Now); }
        }

        /// <summary>
        ///     Gets a value indicating whether the license has additional users.
        /// </summary>
        public bool HasAdditionalUsers
        {
            // Comparing with true turns the null from a missing License or list into false, so an
            // empty or absent list both read as no additional users.
            get { return License?.AdditionalUsers?.Any() == true; }
        }

        /// <summary>
        ///     Gets a value indicating whether the license has included modules.
        /// </summary>
        public bool HasIncludedModules
        {
            get { return License?.IncludedModules?.Any() == true; }
        }

        /// <summary>
        ///     Gets a value indicating whether the license has additional modules.
        /// </summary>
        public bool HasAdditionalModules
        {
            get { return License?.AdditionalModules?.Any() == true; }
        }

        /// <summary>
        ///     Gets a value indicating whether the license has any modules.
        /// </summary>
        public bool HasAnyModules
        {
            // Combines the two module flags, so it is true if either list holds at least one
            // entry.
            get { return HasIncludedModules || HasAdditionalModules; }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="PopupCareLicenseManagementViewModel"/> class.
        /// </summary>
        /// <param name="view">The <see cref="PopupCareLicenseManagement"/> this instance provides data for.</param>
        public PopupCareLicenseManagementViewModel(PopupCareLicenseManagement view)
        {
            View = view;
        }

        /// <summary>
        ///     Loads the license management data.
        /// </summary>
        public void LoadData()
        {
            // Returns at once while a load is in progress, so a reload triggered from a popup
            // callback cannot start a second overlapping load.
            if (IsLoading)
                return;

            IsLoading = true;

            try
            {
                // Without a facility id on the current user nothing is fetched: Facility and
                // License keep their previous values, but the finally block still runs and clears
                // IsLoading.
                if (Singletons.Session.Current.User?.CareFacilityId != null)
                {
                    var facilityResult = Singletons.Session.CareClient.GetFacility(Singletons.Session.Current.User.CareFacilityId);
                    // A failed facility request is only logged and the old Facility is kept; the
                    // license request below still runs.
                    if (facilityResult.Status == GalsavanData.Care.CareResponseCode.Success)
                    {
                        Facility = facilityResult.Facility;
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Presentation, LogEntryType.Default, $"Failed to load facility data: {facilityResult.Status}");
                    }

                    var licenseResult = Singletons.Session.CareClient.GetLicense(Singletons.Session.Current.User.CareFacilityId, null);
                    if (licenseResult.Status == GalsavanData.Care.CareResponseCode.Success)
                    {
                        License = licenseResult.License;
                    }
                    else if (licenseResult.Status == GalsavanData.Care.CareResponseCode.LicenseIsWaitingForActivation)
                    {
                        IsLicenseWaitingForActivation = true;
                    }
                    else if (licenseResult.Status != GalsavanData.Care.CareResponseCode.LicenseIsWaitingForActivation)
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Presentation, LogEntryType.Default, $"Failed to load license data: {licenseResult.Status}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while loading care license management data.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                Dialog.Error("Beim Laden der Lizenzinformationen ist ein Fehler aufgetreten.");
            }
            finally
            {
                // Clearing IsLoading here lets the next LoadData call through even after an
                // exception. The notifications below refresh bindings whose values depend on
                // License, since its setter does not notify them.
                IsLoading = false;
                RaisePropertyChanged(nameof(CanCancelLicense));
                RaisePropertyChanged(nameof(HasLicenseCancellation));
                RaisePropertyChanged(nameof(HasAdditionalUsers));
                RaisePropertyChanged(nameof(HasIncludedModules));
                RaisePropertyChanged(nameof(HasAdditionalModules));
                RaisePropertyChanged(nameof(HasAnyModules));
            }
        }

        /// <summary>
        ///     Opens the facility change view.
        /// </summary>
        private void ChangeFacilityCommand_Execute()
        {
            // The settings popup is offered only after facility data has loaded.
            if (Facility == null)
            {
                Dialog.Warning("Einrichtung bearbeiten", "Keine Einrichtungsdaten geladen.");
                return;
            }

            // The popup receives the current user's facility id. The Closed handler reloads every
            // time the popup closes, whatever happened inside it.
            var popup = new PopupFacilitySettings(Singletons.Session.Current.User.CareFacilityId);
            popup.Closed += (sender, e) => 
            {
                LoadData();
            };
            popup.Show();
        }

        /// <summary>
        ///     Opens the license ordering view.
        /// </summary>
        private void OrderLicenseCommand_Execute()
        {
            try
            {
                // The first constructor argument is what differs between the order commands (null
                // here, "users" and "modules" below). The callback reloads only when it reports
                // that an order was placed.
                var popup = new PopupCareLicenseOrder(null, (hasOrdered) =>
                {
                    if (hasOrdered)
                    {
                        LoadData();
                    }
                });
                popup.Show();
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while opening license order dialog.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                Dialog.Error("Beim Öffnen der Bestellungsansicht ist ein Fehler aufgetreten.");
            }
        }

        /// <summary>
        ///     Opens the license cancellation view.
        /// </summary>
        private void CancelLicenseCommand_Execute()
        {
            // Cancellation needs a loaded license with an id; otherwise a warning is shown and
            // nothing is posted.
            if (License?.LicenseId == null)
            {
                Dialog.Warning("Lizenz kündigen", "Keine aktive Lizenz zum Kündigen vorhanden.");
                return;
            }

            // The dialog returns true on confirmation. Through its out parameters it reports
            // whether the next possible date was chosen or supplies a specific date.
            if (Dialog.CancellationConfirmationWithDate("Lizenz kündigen", $"Möchten Sie die Lizenz '{License.LicenseName}' wirklich kündigen?", "Ja, kündigen", "Abbrechen", out bool useNextPossibleDate, out DateTime? specificDate))
            {
                try
                {
                    var cancellation = new CareCancellation
                    {
                        LicenseId = License.LicenseId,
                        NextPossibleDate = useNextPossibleDate,
                        Notes = "Kündigung über Lizenzverwaltung"
                    };
                    // SpecificCancellationDate is filled only when the user did not choose the
                    // next possible date; otherwise it stays at the object's default.
                    if (!useNextPossibleDate) cancellation.SpecificCancellationDate = specificDate.Value;

                    // The post is synchronous. Its result carries a Status, a Message for failures
                    // and a CancellationNumber for successes.
                    var result = Singletons.Session.CareClient.PostCancellation(cancellation);
                    
                    if (result.Status == GalsavanData.Care.CareResponseCode.Success)
                    {
                        // The confirmation text uses either a fixed phrase for the next possible
                        // date or the chosen date formatted as day.month.year with two-digit day
                        // and month and a four-digit year.
                        var dateText = useNextPossibleDate ? "zum nächstmöglichen Termin" : $"zum {specificDate?.ToString("dd.MM.yyyy")}";
                        Dialog.Information("Lizenz kündigen", $"Die Kündigung für die Lizenz wurde erfolgreich {dateText} übertragen.\n\nKündigungsnummer: {result.CancellationNumber}");
                        // Reloading picks up the license's new ExpirationDate, which turns
                        // HasLicenseCancellation on and CanCancelLicense off.
                        LoadData();
                    }
                    else
                    {
                        // A non-success status shows the server's message to the user but writes
                        // no log entry, unlike the exception path.
                        Dialog.Error($"Bei der Kündigung ist ein Fehler aufgetreten: {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while canceling license.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                    Dialog.Error("Bei der Kündigung ist ein Fehler aufgetreten.");
                }
            }
        }

        /// <summary>
        ///     Opens the additional users ordering view.
        /// </summary>
        private void OrderAdditionalUsersCommand_Execute()
        {
            try
            {
                var popup = new PopupCareLicenseOrder("users", (hasOrdered) =>
                {
                    if (hasOrdered)
                    {
                        LoadData();
                    }
                });
                popup.Show();
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while opening additional users order dialog.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                Dialog.Error("Beim Öffnen der Bestellungsansicht ist ein Fehler aufgetreten.");
            }
        }

        /// <summary>
        ///     Cancels a specific additional user package.
        /// </summary>
        /// <param name="userPackageId">The user package ID to cancel.</param>
        private void CancelAdditionalUsersCommand_Execute(string userPackageId)
        {
            // Rejects a null or empty id before any lookup through the IsNullOrEmpty extension.
            if (userPackageId.IsNullOrEmpty())
            {
                Dialog.Warning("Benutzer kündigen", "Ungültige Benutzerpaket-ID.");
                return;
            }

            // The id must match a package in the currently loaded License. A missing License, a
            // missing list or a stale id all yield null and the not-found warning.
            var userPackage = License?.AdditionalUsers?.FirstOrDefault(u => u.Id == userPackageId);
            if (userPackage == null)
            {
                Dialog.Warning("Benutzer kündigen", "Benutzerpaket nicht gefunden.");
                return;
            }

            if (Dialog.CancellationConfirmationWithDate("Zusätzliche Benutzer kündigen", $"Möchten Sie das Benutzerpaket mit {userPackage.UserCount} Benutzern wirklich kündigen?", "Ja, kündigen", "Abbrechen", out bool useNextPossibleDate, out DateTime? specificDate))
            {
                try
                {
                    // This cancellation names only a one-element AdditionalUsers array and no
                    // LicenseId, so only that package is targeted.
                    var cancellation = new CareCancellation
                    {
                        AdditionalUsers = new string[] { userPackageId },
                        NextPossibleDate = useNextPossibleDate,
                        Notes = "Kündigung zusätzlicher Benutzer über Lizenzverwaltung"
                    };
                    // As with the license, a specific date is set only when the next possible date
                    // was not chosen.
                    if (!useNextPossibleDate) cancellation.SpecificCancellationDate = specificDate.Value;

                    var result = Singletons.Session.CareClient.PostCancellation(cancellation);
                    
                    if (result.Status == GalsavanData.Care.CareResponseCode.Success)
                    {
                        var dateText = useNextPossibleDate ? "zum nächstmöglichen Termin" : $"zum {specificDate?.ToString("dd.MM.yyyy")}";
                        Dialog.Information("Benutzer kündigen", $"Die Kündigung für das Benutzerpaket wurde erfolgreich {dateText} übertragen.\n\nKündigungsnummer: {result.CancellationNumber}");
                        // Reloading refreshes AdditionalUsers and HasAdditionalUsers from the
                        // server after the cancellation is accepted.
                        LoadData();
                    }
                    else
                    {
                        Dialog.Error($"Bei der Kündigung ist ein Fehler aufgetreten: {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while canceling additional users.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                    Dialog.Error("Bei der Kündigung ist ein Fehler aufgetreten.");
                }
            }
        }

        /// <summary>
        ///     Opens the modules ordering view.
        /// </summary>
        private void OrderModulesCommand_Execute()
        {
            try
            {
                // Same order popup as the license and user orders, opened with "modules" as its
                // first argument; a reload follows only when the callback reports an order.
                var popup = new PopupCareLicenseOrder("modules", (hasOrdered) =>
                {
                    if (hasOrdered)
                    {
                        LoadData();
                    }
                });
                popup.Show();
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while opening modules order dialog.");
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                Dialog.Error("Beim Öffnen der Bestellungsansicht ist ein Fehler aufgetreten.");
            }
        }

        /// <summary>
        ///     Cancels an individual module.
        /// </summary>
        /// <param name="moduleId">The module ID to cancel.</param>
        private void CancelModuleCommand_Execute(string moduleId)
        {
            if (moduleId.IsNullOrEmpty())
            {
                Dialog.Warning("Modul kündigen", "Ungültige Modul-ID.");
                return;
            }

            // Only AdditionalModules is searched, so an id belonging to an included module ends in
            // the not-found warning.
            var module = License?.AdditionalModules?.FirstOrDefault(m => m.Id == moduleId);
            if (module == null)
            {
                Dialog.Warning("Modul kündigen", "Modul nicht gefunden.");
                return;
            }

            if (Dialog.CancellationConfirmationWithDate("Modul kündigen", $"Möchten Sie das Modul '{module.Name}' wirklich kündigen?", "Ja, kündigen", "Abbrechen", out bool useNextPossibleDate, out DateTime? specificDate))
            {
                try
                {
                    // The cancellation carries a one-element ModuleIds array and leaves LicenseId
                    // and AdditionalUsers unset.
                    var cancellation = new CareCancellation
                    {
                        ModuleIds = new string[] { moduleId },
                        NextPossibleDate = useNextPossibleDate,
                        Notes = "Kündigung Modul über Lizenzverwaltung"
                    };
                    if (!useNextPossibleDate) cancellation.SpecificCancellationDate = specificDate.Value;

                    var result = Singletons.Session.CareClient.PostCancellation(cancellation);
                    
                    if (result.Status == GalsavanData.Care.CareResponseCode.Success)
                    {
                        var dateText = useNextPossibleDate ? "zum nächstmöglichen Termin" : $"zum {specificDate?.ToString("dd.MM.yyyy")}";
                        Dialog.Information("Modul kündigen", $"Die Kündigung für das Modul wurde erfolgreich {dateText} übertragen.\n\nKündigungsnummer: {result.CancellationNumber}");
                        // The reload refreshes the module lists and the HasAdditionalModules and
                        // HasAnyModules flags.
                        LoadData();
                    }
                    else
                    {
                        Dialog.Error($"Bei der Kündigung ist ein Fehler aufgetreten: {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Presentation, LogEntryType.Default, "Exception while canceling module.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Presentation, ex);
                    Dialog.Error("Bei der Kündigung ist ein Fehler aufgetreten.");
                }
            }
        }
    }
}
