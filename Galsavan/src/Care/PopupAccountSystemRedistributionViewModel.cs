/*
 * View model for a popup that spreads the licensed user seats over a facility's account systems.
 * The constructor reads the license from the session to get TotalUsers, then loads the systems
 * asynchronously. Each system is wrapped in a CareAccountSystemRedistribution whose UserCount
 * changes trigger a recalculation of AssignedUsers and RemainingUsers. The RemainingUsers setter
 * then refreshes the color and the validation state. Saving sends only the systems whose count
 * differs from the loaded value, one request at a time, and each request starts from the previous
 * one's callback. If the license or facility id is missing, an error is shown and the popup closes
 * during construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using ObnoNix.Models;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Logging;

namespace Galsavan.Care
{
    #region PopupAccountSystemRedistributionViewModel

    public sealed class PopupAccountSystemRedistributionViewModel : ViewModelBase
    {
        #region View

        public PopupAccountSystemRedistribution View
        {
            get; private set;
        }

        #endregion

        #region SaveCommand

        public Command SaveCommand
        {
            get
            {
                // The command is not tied to CanSave, so SaveCommand_Execute checks that flag
                // itself.
                return RegisterCommand(() => SaveCommand, () => new Command(SaveCommand_Execute));
            }
        }

        #endregion

        #region CloseCommand

        public Command CloseCommand
        {
            get
            {
                return RegisterCommand(() => CloseCommand, () => new Command(CloseCommand_Execute));
            }
        }

        #endregion

        #region Properties

        private string _LicenseName;
        public string LicenseName
        {
            get { return _LicenseName; }
            set { Set(ref _LicenseName, value); }
        }

        /// <summary>
        /// Set once during load, for example 10 included plus 3 active additional users gives 13.
        /// </summary>
        private int _TotalUsers;
        public int TotalUsers
        {
            get { return _TotalUsers; }
            set { Set(ref _TotalUsers, value); }
        }

        private int _AssignedUsers;
        public int AssignedUsers
        {
            get { return _AssignedUsers; }
            set { Set(ref _AssignedUsers, value); }
        }

        private int _RemainingUsers;
        public int RemainingUsers
        {
            get { return _RemainingUsers; }
            set 
            { 
                // The color and validation are recomputed after every assignment, even when the
                // value does not change. Callers must set AssignedUsers first, because the
                // validation message reads it.
                Set(ref _RemainingUsers, value);
                UpdateRemainingUsersColor();
                UpdateValidation();
            }
        }

        private bool _CanSave;
        public bool CanSave
        {
            get { return _CanSave; }
            set { Set(ref _CanSave, value); }
        }

        private bool _HasValidationError;
        public bool HasValidationError
        {
            get { return _HasValidationError; }
            set { Set(ref _HasValidationError, value); }
        }

        private string _ValidationMessage;
        public string ValidationMessage
        {
            get { return _ValidationMessage; }
            set { Set(ref _ValidationMessage, value); }
        }

        private Brush _AvailableUsersColor;
        public Brush AvailableUsersColor
        {
            get { return _AvailableUsersColor; }
            set { Set(ref _AvailableUsersColor, value); }
        }

        private Brush _RemainingUsersColor;
        public Brush RemainingUsersColor
        {
            get { return _RemainingUsersColor; }
            set { Set(ref _RemainingUsersColor, value); }
        }

        private ObservableCollection<CareAccountSystemRedistribution> _AccountSystems;
        public ObservableCollection<CareAccountSystemRedistribution> AccountSystems
        {
            get { return _AccountSystems; }
            set { Set(ref _AccountSystems, value); }
        }

        private CareAccountSystemRedistribution _SelectedAccountSystem;
        public CareAccountSystemRedistribution SelectedAccountSystem
        {
            get { return _SelectedAccountSystem; }
            set { Set(ref _SelectedAccountSystem, value); }
        }

        #endregion

        #region Ctor

        public PopupAccountSystemRedistributionViewModel(PopupAccountSystemRedistribution view)
        {
            View = view;
            // Created before loading, so Clear and Sum never see a null collection.
            AccountSystems = new ObservableCollection<CareAccountSystemRedistribution>();
            LoadLicenseAndSystemInformation();
        }
        #endregion

        #region LoadLicenseAndSystemInformation

        private void LoadLicenseAndSystemInformation()
        {
            // The null-conditional chain sends a missing user, UiConfig or license to this error
            // branch. The view is then closed from inside the constructor.
            if (Singletons.Session.Current.User?.UiConfig?.CareLicense == null)
            {
                Dialog.Error("Keine Lizenzinformationen verfügbar. Bitte melden Sie sich erneut an.");
                View.Close(true);
                return;
            }

            var license = Singletons.Session.Current.User.UiConfig.CareLicense;
            LicenseName = license.LicenseName ?? "Unbekannte Lizenz";
            TotalUsers = license.IncludedUsers + license.TotalActiveAdditionalUsers;

            // Called only after TotalUsers is set, so the remaining seats computed later use the
            // license total.
            LoadExistingAccountSystems();
        }

        #endregion

        #region LoadExistingAccountSystems

        private void LoadExistingAccountSystems()
        {
            var facilityId = Singletons.Session.Current.User.CareFacilityId;
            if (facilityId.IsNullOrEmpty())
            {
                Dialog.Error("Keine Facility-ID verfügbar. Bitte melden Sie sich erneut an.");
                View.Close(true);
                return;
            }

            // The request runs through Async with a busy indicator on the view. The result is
            // handled in the Run callback.
            Async.Create(() =>
            {
                return Singletons.Session.CareClient.GetAccountSystems(facilityId);
            }).BusyIndicator(View).Run(result =>
            {
                // Cleared before filling, so a reload does not duplicate entries. On failure the
                // list stays empty and the totals are computed over zero systems.
                AccountSystems.Clear();

                if ((int)result.Status == 200 && result.Systems != null)
                {
                    foreach (var system in result.Systems)
                    {
                        var redistributionSystem = new CareAccountSystemRedistribution(system);
                        // Subscribing to each wrapper makes every edit of a count recalculate the
                        // totals.
                        redistributionSystem.PropertyChanged += OnSystemUserCountChanged;
                        AccountSystems.Add(redistributionSystem);
                    }
                }
                else
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Custom,
                        $"Failed to load existing account systems. Status: {result.Status}");
                }

                // Runs on success and on failure, so the remaining seats, color and validation are
                // set at least once after loading. For example, a total of 13 with systems of 5
                // and 6 gives 11 assigned and 2 remaining.
                UpdateCalculations();
            });
        }

        #endregion

        #region OnSystemUserCountChanged

        private void OnSystemUserCountChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only UserCount changes count here. OriginalUserCount notifications raised after a
            // save do not trigger a recalculation.
            if (e.PropertyName == nameof(CareAccountSystemRedistribution.UserCount))
            {
                UpdateCalculations();
            }
        }

        #endregion

        #region UpdateCalculations

        private void UpdateCalculations()
        {
            AssignedUsers = AccountSystems?.Sum(s => s.UserCount) ?? 0;
            // The RemainingUsers setter also updates the color and validation, so AssignedUsers
            // has to be current before this assignment.
            RemainingUsers = TotalUsers - AssignedUsers;
        }

        #endregion

        #region UpdateRemainingUsersColor

        private void UpdateRemainingUsersColor()
        {
            // Zero counts as green. For example, 0 remaining is green and -1 is red.
            RemainingUsersColor = RemainingUsers >= 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
        }

        #endregion

        #region UpdateValidation

        /// <summary>
        /// The state is reset first, and the first failing check decides the message.
        /// Over-allocation is checked before negative counts.
        /// </summary>
        private void UpdateValidation()
        {
            // Reset validation state
            HasValidationError = false;
            ValidationMessage = string.Empty;
            CanSave = true;

            // Validate remaining users
            if (RemainingUsers < 0)
            {
                HasValidationError = true;
                ValidationMessage = $"Die zugewiesenen Benutzer ({AssignedUsers}) übersteigen die verfügbaren Benutzer ({TotalUsers}).";
                CanSave = false;
                return;
            }

            // Validate that system user counts are not negative
            bool hasInvalidUserCount = AccountSystems?.Any(s => s.UserCount < 0) ?? false;
            if(hasInvalidUserCount)
            {
                HasValidationError = true;
                ValidationMessage = "Die Benutzeranzahl darf nicht negativ sein.";
                CanSave = false;
                return;
            }
        }
        #endregion

        #region Command implementation

        /// <summary>
        /// When saving is blocked, the warning repeats the current ValidationMessage.
        /// </summary>
        public void SaveCommand_Execute()
        {
            if(!CanSave)
            {
                Dialog.Warning("Speichern nicht möglich", ValidationMessage);
                return;
            }

            // The facility id is read again from the session and is not rechecked here.
            var facilityId = Singletons.Session.Current.User.CareFacilityId;
            
            // Only save systems that have changed
            var changedSystems = AccountSystems.Where(s => s.UserCount != s.OriginalUserCount).ToList();
            
            // If nothing changed, an information message is shown and the popup closes with true,
            // as after a successful save.
            if(!changedSystems.Any())
            {
                Dialog.Information("Keine Änderungen", "Es wurden keine Änderungen an der Benutzerverteilung vorgenommen.");
                View.Close(true);
                return;
            }

            // Confirm the changes
            var confirmed = Dialog.Confirmation(
                "Benutzerverteilung speichern",
                $"Möchten Sie die Benutzerverteilung für {changedSystems.Count} System(e) speichern?",
                "Speichern",
                "Abbrechen");

            if(!confirmed)
                return;

            // Starts the save chain at the first changed system.
            SaveChangedSystems(facilityId, changedSystems, 0);
        }

        /// <summary>
        /// Each call sends one system, and a success moves on to index + 1. Once index reaches the
        /// count, a success message is shown and the popup closes. A failure stops the chain and
        /// leaves the popup open. Systems saved before the failure keep their updated originals, so
        /// the next save resends only the rest.
        /// </summary>
        private void SaveChangedSystems(string facilityId, System.Collections.Generic.List<CareAccountSystemRedistribution> changedSystems, int index)
        {
            if (index >= changedSystems.Count)
            {
                Dialog.Information("Erfolg", "Die Benutzerverteilung wurde erfolgreich aktualisiert.");
                View.Close(true);
                return;
            }

            var system = changedSystems[index];
            // The snapshot is taken before the request, so it carries the UserCount at the moment
            // the call starts.
            var careSystem = system.ToCareAccountSystem();
            
            Async.Create(() =>
            {
                return Singletons.Session.CareClient.UpdateAccountSystem(facilityId, careSystem);
            }).BusyIndicator(View).Run(result =>
            {
                // After a success, OriginalUserCount is set to the saved count, so this system no
                // longer counts as changed.
                if ((int)result.Status == 200)
                {
                    // Update original count after successful save
                    system.OriginalUserCount = system.UserCount;
                    
                    // Continue with next system
                    SaveChangedSystems(facilityId, changedSystems, index + 1);
                }
                else
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Custom,
                        $"Failed to update account system {system.Name}. Status: {result.Status}");
                    Dialog.Error($"Das System '{system.Name}' konnte nicht aktualisiert werden. Bitte versuchen Sie es erneut.");
                }
            });
        }

        private void CloseCommand_Execute()
        {
            // Closes with false, while the save and no-change paths close with true.
            View.Close(false);
        }

        #endregion
    }

    #endregion

    #region CareAccountSystemRedistribution

    /// <summary>
    /// Wraps a loaded account system so its user count can be edited and compared with the value it
    /// had when loaded or last saved.
    /// </summary>
    public class CareAccountSystemRedistribution : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly CareAccountSystem _system;
        private int _userCount;
        private int _originalUserCount;

        public CareAccountSystemRedistribution(CareAccountSystem system)
        {
            _system = system;
            // Both counts start equal, so a new wrapper counts as unchanged.
            _userCount = system.UserCount;
            _originalUserCount = system.UserCount;
        }

        public string Id => _system.Id;
        public string SystemId => _system.SystemId;
        public string Name => _system.Name;

        public int UserCount
        {
            get => _userCount;
            set
            {
                // Raises PropertyChanged only on a real change, so assigning the same value does
                // not trigger a recalculation.
                if (_userCount != value)
                {
                    _userCount = value;
                    OnPropertyChanged(nameof(UserCount));
                }
            }
        }

        public int OriginalUserCount
        {
            get => _originalUserCount;
            set
            {
                // Always raises PropertyChanged, even when the value stays the same.
                _originalUserCount = value;
                OnPropertyChanged(nameof(OriginalUserCount));
            }
        }

        /// <summary>
        /// Builds a new CareAccountSystem whose Id, SystemId and Name come from the wrapped system
        /// and whose UserCount is the edited count.
        /// </summary>
        public CareAccountSystem ToCareAccountSystem()
        {
            return new CareAccountSystem
            {
                Id = _system.Id,
                SystemId = _system.SystemId,
                Name = _system.Name,
                UserCount = _userCount
            };
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    #endregion
}
