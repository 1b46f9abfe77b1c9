using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using ObnoNix;
using Galsavan.Care;
using GalsavanData.Care;
using GalsavanData.Care.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia;
using ValbeRia.Logging;

using Client = Galsavan.Singletons.Session;

namespace Galsavan.Care
{
    public sealed partial class PopupAccountSystemRegistration
    {
        public PopupAccountSystemRegistration()
        {
            // The view model is created in the constructor, so licence data and the server list
            // start loading as soon as the dialog is constructed, before it is shown. It is set
            // before InitializeComponent, as the XAML binds to ViewModel by ElementName.
            ViewModel = new PopupAccountSystemRegistrationViewModel(this);
            InitializeComponent();
            DataContext = ViewModel;
        }
    }

    /// <summary>
    /// Works out the free user quota as total (included plus active additional users) minus the
    /// users already assigned to registered systems, and allows registering this machine only
    /// within that remainder.
    /// </summary>
    public sealed class PopupAccountSystemRegistrationViewModel : ObnoNix.Models.ViewModelBase
    {
        public PopupAccountSystemRegistration View { get; private set; }

        public Command RegisterServerCommand
        {
            get
            {
                return RegisterCommand(() => RegisterServerCommand,
                    () => new Command(RegisterServerCommand_Execute));
            }
        }

        public Command RedistributeUsersCommand
        {
            get
            {
                return RegisterCommand(() => RedistributeUsersCommand,
                    () => new Command(RedistributeUsersCommand_Execute));
            }
        }

        public Command OrderAdditionalUsersCommand
        {
            get
            {
                return RegisterCommand(() => OrderAdditionalUsersCommand,
                    () => new Command(OrderAdditionalUsersCommand_Execute));
            }
        }

        private string _ServerName;
        public string ServerName
        {
            get { return _ServerName; }
            set { Set(ref _ServerName, value, nameof(ServerName)); }
        }

        private string _HardwareId;
        public string HardwareId
        {
            get { return _HardwareId; }
            set { Set(ref _HardwareId, value, nameof(HardwareId)); }
        }

        private string _LicenseName;
        public string LicenseName
        {
            get { return _LicenseName; }
            set { Set(ref _LicenseName, value, nameof(LicenseName)); }
        }

        private int _TotalUsers;
        public int TotalUsers
        {
            get { return _TotalUsers; }
            set { Set(ref _TotalUsers, value, nameof(TotalUsers)); }
        }

        private int _UsedUsers;
        public int UsedUsers
        {
            get { return _UsedUsers; }
            set { Set(ref _UsedUsers, value, nameof(UsedUsers)); }
        }

        /// <summary>
        /// The setter recomputes the colour, the availability flags and CanRegister, so every
        /// change to the free count keeps those in step without a separate refresh.
        /// </summary>
        private int _AvailableUsers;
        public int AvailableUsers
        {
            get { return _AvailableUsers; }
            set 
            { 
                // The order matters: UpdateCanRegister reads HasAvailableUsers, which only becomes
                // current after UpdateUserAvailabilityFlags has run.
                Set(ref _AvailableUsers, value, nameof(AvailableUsers));
                UpdateAvailableUsersColor();
                UpdateUserAvailabilityFlags();
                UpdateCanRegister();
            }
        }

        private int _RequestedUserCount;
        public int RequestedUserCount
        {
            get { return _RequestedUserCount; }
            set 
            { 
                Set(ref _RequestedUserCount, value, nameof(RequestedUserCount));
                UpdateCanRegister();
            }
        }

        private bool _HasAvailableUsers;
        public bool HasAvailableUsers
        {
            get { return _HasAvailableUsers; }
            set 
            { 
                // The Visibility properties are computed, so they must be raised by hand whenever
                // their flag changes.
                if (Set(ref _HasAvailableUsers, value, nameof(HasAvailableUsers)))
                    RaisePropertyChanged(nameof(BenutzeranzahlVisibility));
            }
        }

        private bool _HasNoAvailableUsers;
        public bool HasNoAvailableUsers
        {
            get { return _HasNoAvailableUsers; }
            set 
            { 
                if (Set(ref _HasNoAvailableUsers, value, nameof(HasNoAvailableUsers)))
                    RaisePropertyChanged(nameof(KeineBenutzerVisibility));
            }
        }

        private bool _HasExistingSystems;
        public bool HasExistingSystems
        {
            get { return _HasExistingSystems; }
            set 
            { 
                if (Set(ref _HasExistingSystems, value, nameof(HasExistingSystems)))
                    RaisePropertyChanged(nameof(BestehendeServerVisibility));
            }
        }

        private bool _CanRegister;
        public bool CanRegister
        {
            get { return _CanRegister; }
            set { Set(ref _CanRegister, value, nameof(CanRegister)); }
        }

        private Brush _AvailableUsersColor;
        public Brush AvailableUsersColor
        {
            get { return _AvailableUsersColor; }
            set { Set(ref _AvailableUsersColor, value, nameof(AvailableUsersColor)); }
        }

        private ObservableCollection<CareAccountSystem> _ExistingSystems;
        public ObservableCollection<CareAccountSystem> ExistingSystems
        {
            get { return _ExistingSystems; }
            set { Set(ref _ExistingSystems, value, nameof(ExistingSystems)); }
        }

        // XAML Visibility properties
        public Visibility BenutzeranzahlVisibility => HasAvailableUsers ? Visibility.Visible : Visibility.Collapsed;
        public Visibility KeineBenutzerVisibility => HasNoAvailableUsers ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BestehendeServerVisibility => HasExistingSystems ? Visibility.Visible : Visibility.Collapsed;

        public PopupAccountSystemRegistrationViewModel(PopupAccountSystemRegistration view)
        {
            View = view;
            ExistingSystems = new ObservableCollection<CareAccountSystem>();

            // Initialize server name and hardware ID
            ServerName = Environment.MachineName;
            // Used as the SystemId of the new registration, so this machine is identified by its
            // hardware ID rather than its machine name.
            HardwareId = SecureHardwareIdManager.GetOrCreateHardwareId();
            // Starts at one so the requested count is valid as soon as users are free; it is
            // clamped after loading.
            RequestedUserCount = 1;

            // Load license and system information
            LoadLicenseAndSystemInformation();
        }

        private void LoadLicenseAndSystemInformation()
        {
            // Without a licence there is nothing to calculate, so nothing is loaded and the quota
            // values stay at zero.
            if (Singletons.Session.Current.User?.UiConfig?.CareLicense == null)
            {
                Dialog.Error("Keine Lizenzinformationen verfügbar. Bitte melden Sie sich erneut an.");
                return;
            }

            var license = Singletons.Session.Current.User.UiConfig.CareLicense;
            LicenseName = license.LicenseName ?? "Unbekannte Lizenz";
            // Example: 5 included plus 3 active additional users gives a total of 8.
            TotalUsers = license.IncludedUsers + license.TotalActiveAdditionalUsers;

            // Load existing account systems to calculate used users
            LoadExistingAccountSystems();
        }

        /// <summary>
        /// Also called again when the redistribution popup finishes, so the lists and counters are
        /// rebuilt from scratch each time rather than added to.
        /// </summary>
        private void LoadExistingAccountSystems()
        {
            var facilityId = Singletons.Session.Current.User.CareFacilityId;
            if (facilityId.IsNullOrEmpty())
            {
                Dialog.Error("Keine Facility-ID verfügbar. Bitte melden Sie sich erneut an.");
                // Unlike a missing licence, a missing facility ID also closes the dialog.
                View.Close(true);
                return;
            }

            // Use background task with busy indicator
            Async.Create(() => Client.CareClient.GetAccountSystems(facilityId))
                .BusyIndicator(View)
                .Run(result =>
                    {
                        // Clearing here keeps repeated loads from counting systems twice.
                        ExistingSystems.Clear();
                        UsedUsers = 0;

                        // On failure UsedUsers stays at 0, so the whole total is shown as
                        // available.
                        if (result.Status == GalsavanData.Care.CareStatusCode.Success && result.Systems != null)
                        {
                            foreach (var system in result.Systems)
                            {
                                ExistingSystems.Add(system);
                                UsedUsers += system.UserCount;
                            }
                        }
                        else
                        {
                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Application,
                                LogEntryType.Normal, $"Failed to load existing account systems. Status: {result.Status}");
                        }

                        // Calculate available users
                        AvailableUsers = TotalUsers - UsedUsers;
                        HasExistingSystems = ExistingSystems.Count > 0;

                        // Ensure requested count doesn't exceed available
                        if (RequestedUserCount > AvailableUsers)
                        {
                            // Never drops below 1. With no free users the value stays at 1 and
                            // CanRegister stays false.
                            RequestedUserCount = Math.Max(1, AvailableUsers);
                        }
                    });
        }

        private void UpdateAvailableUsersColor()
        {
            // Farbcodierung: Grün wenn verfügbar, Rot wenn keine
            AvailableUsersColor = AvailableUsers > 0 ? Brushes.Green : Brushes.Red;
        }

        private void UpdateUserAvailabilityFlags()
        {
            HasAvailableUsers = AvailableUsers > 0;
            // The two flags always have opposite values; a value of zero or below counts as no
            // users.
            HasNoAvailableUsers = AvailableUsers <= 0;
        }

        private void UpdateCanRegister()
        {
            CanRegister = HasAvailableUsers && RequestedUserCount > 0 && RequestedUserCount <= AvailableUsers;
        }

        public void RegisterServerCommand_Execute()
        {
            // The command has no CanExecute guard, so the button stays enabled and the check
            // happens here instead.
            if (!CanRegister)
            {
                Dialog.Warning("Registrierung", "Die Registrierung kann nicht durchgeführt werden. Bitte prüfen Sie die Eingaben.");
                return;
            }

            var facilityId = Singletons.Session.Current.User.CareFacilityId;
            
            var newSystem = new CareAccountSystem
            {
                SystemId = HardwareId,
                Name = ServerName,
                UserCount = RequestedUserCount
            };

            // Use background task with busy indicator
            Async.Create(() => Client.CareClient.AddAccountSystem(facilityId, newSystem))
                .BusyIndicator(View)
                .Run(result =>
                    {
                        if (result.Status == GalsavanData.Care.CareStatusCode.Success)
                        {
                            Dialog.Information("Erfolg", "Der Server wurde erfolgreich registriert.");
                            View.Close(true);
                        }
                        else
                        {
                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Application,
                                LogEntryType.Normal, $"Failed to register server. Status: {result.Status}");
                            Dialog.Error("Der Server konnte nicht registriert werden. Bitte versuchen Sie es erneut.");
                        }
                    });
        }

        private void RedistributeUsersCommand_Execute()
        {
            // The callback reloads the systems so the counts reflect the redistributed users.
            var popup = PopupAccountSystemRedistribution.Create(() =>
            {
                LoadExistingAccountSystems();
            });

            popup.Show();
        }

        private void OrderAdditionalUsersCommand_Execute()
        {
            // Popup-Fenster für die Bestellung von zusätzlichen Benutzern
            var licensePopup = new PopupCareLicenseManagement();
            // No reload happens after ordering, so the counts shown may be out of date until the
            // dialog is reopened.
            licensePopup.Show();
        }
    }
}
