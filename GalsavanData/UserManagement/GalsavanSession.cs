using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using GalsavanData.DataService;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using ValbeRia.Entities;

namespace GalsavanData.UserManagement
{
    /// <summary>
    /// The signed-in user of this program instance and the state found at start (database, data service, Medic).
    /// </summary>
    public sealed class GalsavanSession : Entity
    {
        private GalsavanUser _User;
        private string _RemoteUserId;
        private string _RemotePassword;
        private SqlConnectionTestResult _DatabaseStatus;
        private DataServiceClientAvailability _DataServiceAvailability;
        private bool _IsDatabaseEmpty;
        private bool _IsMedicAvailable = true;
        private GalsavanWorkstation _Workstation;
        private string _CareMedicSessionId;

        public GalsavanSession()
        {
            Current = this;
        }

        /// <summary>The session of this program instance (the last one created).</summary>
        public static GalsavanSession Current { get; private set; }

        public event EventHandler OnLogin;
        public event EventHandler OnLogout;
        public event EventHandler SelectedBusinessUnitChanged;

        public GalsavanUser User
        {
            get => _User;
            set
            {
                if (_User != null)
                {
                    _User.PropertyChanged -= User_PropertyChanged;
                }
                Set(ref _User, value);
                if (_User != null)
                {
                    _User.PropertyChanged += User_PropertyChanged;
                }
                RaisePropertyChanged(nameof(IsLoggedIn), nameof(ShowAds), nameof(IsHzvModuleActive));
            }
        }

        public bool IsLoggedIn => User != null;

        public SqlConnectionTestResult DatabaseStatus { get => _DatabaseStatus; set => Set(ref _DatabaseStatus, value); }
        public DataServiceClientAvailability DataServiceAvailability { get => _DataServiceAvailability; set => Set(ref _DataServiceAvailability, value); }
        public bool IsDatabaseEmpty { get => _IsDatabaseEmpty; set => Set(ref _IsDatabaseEmpty, value); }
        public bool IsMedicAvailable { get => _IsMedicAvailable; private set => Set(ref _IsMedicAvailable, value); }
        public GalsavanWorkstation Workstation { get => _Workstation; set => Set(ref _Workstation, value); }
        public string CareMedicSessionId { get => _CareMedicSessionId; set => Set(ref _CareMedicSessionId, value); }

        /// <summary>The account server id of the signed-in doctor.</summary>
        public int? VidalUserId => int.TryParse(_RemoteUserId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

        /// <summary>The password the doctor signed in with at the account server.</summary>
        public string VidalPassword => _RemotePassword;

        /// <summary>The facility account the care edition signed in with.</summary>
        public string CareUserEmail => _RemoteUserId;
        public string CareUserPassword => _RemotePassword;

        /// <summary>Ads are shown unless the signed-in user's licence has the ad-free module.</summary>
        public bool ShowAds => User?.UiConfig?.License?.IsModuleAdFreeActive != true;

        public bool IsHzvModuleActive => User?.UiConfig?.License?.IsModuleHzvActive == true;

        /// <param name="remoteUserId">The account id at the account server (care edition: the facility account e-mail).</param>
        /// <param name="remotePassword">The password for the remote server; null for local users.</param>
        public void Login(GalsavanUser user, string remoteUserId, string remotePassword)
        {
            _RemoteUserId = remoteUserId;
            _RemotePassword = remotePassword;
            User = user ?? throw new ArgumentNullException(nameof(user));
            GalsavanSessionPrivileges.Current?.Refresh();
            OnLogin?.Invoke(this, EventArgs.Empty);
        }

        public void Logout()
        {
            _RemoteUserId = null;
            _RemotePassword = null;
            User = null;
            GalsavanSessionPrivileges.Current?.Refresh();
            OnLogout?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Reloads the signed-in user, so changes to roles and settings take effect; a deleted or deactivated user is logged out.</summary>
        public void Refresh()
        {
            if (User == null || UserManagementClient.Current == null)
            {
                return;
            }
            var user = UserManagementClient.Current.GetUser(User.Id);
            if (user == null || !user.IsActive)
            {
                Logout();
                return;
            }
            User = user;
            GalsavanSessionPrivileges.Current?.Refresh();
        }

        public void SetMedicAvailibility(bool isAvailable)
        {
            IsMedicAvailable = isAvailable;
        }

        public void UpdateVidalData(int vidalUserId, string password)
        {
            _RemoteUserId = vidalUserId.ToString(CultureInfo.InvariantCulture);
            _RemotePassword = password;
        }

        public void UpdateDalverexData(int dalverexUserId, string password)
        {
            UpdateVidalData(dalverexUserId, password);
        }

        private void User_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GalsavanUser.SelectedBusinessUnit))
            {
                SelectedBusinessUnitChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The privileges of the signed-in user, from the roles it belongs to.
    /// </summary>
    public sealed class GalsavanSessionPrivileges : Entity
    {
        public GalsavanSessionPrivileges()
        {
            Current = this;
        }

        public static GalsavanSessionPrivileges Current { get; private set; }

        public bool AdminUsers => Has("Admin.Users");
        public bool AdminRoles => Has("Admin.Roles");
        public bool AdminBusinessUnits => Has("Admin.BusinessUnits");

        public bool Has(string privilegeName)
        {
            return GalsavanSession.Current?.User?.Roles.Any(role => role.PrivilegeNames.Contains(privilegeName)) == true;
        }

        public void Refresh()
        {
            RaisePropertyChanged(nameof(AdminUsers), nameof(AdminRoles), nameof(AdminBusinessUnits));
        }
    }
}
