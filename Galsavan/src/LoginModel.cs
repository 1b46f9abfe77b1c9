/*
 * Holds the login-screen selections for assigned user, business unit, Lanr and assigned Lanr,
 * along with the lists to choose from and a flag per picker saying whether it is enabled.
 * Initialize runs Clear, then fills these from Singletons.Session.Current.User while IsFrozen is
 * true, so values read from the session are not written back to it. Outside that window, each
 * selection setter stores the new value on the session user and sends it through UpdateUser.
 * Choosing an assigned user replaces AssignedLanrs and picks an assigned Lanr again, and both Lanr
 * selections raise EffectiveLanrChanged.
 */
using System;
using System.Linq;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    public sealed class LoginModel : ObservableObject
    {
        #region Fields

        private string                       _UserName;
        private bool                         _RememberLogin;
        private GalsavanUserCollection            _AssignedUsers;
        private GalsavanBusinessUnitCollection    _BusinessUnits;
        private string[]                     _Lanrs;
        private string[]                     _AssignedLanrs;

        private bool                         _CanSelectAssignedUser;
        private bool                         _CanSelectBusinessUnit;
        private bool                         _CanSelectLanr;
        private bool                         _CanSelectAssignedLanr;

        private GalsavanUser                      _SelectedAssignedUser;
        private GalsavanBusinessUnit              _SelectedBusinessUnit;
        private string                       _SelectedLanr;
        private string                       _SelectedAssignedLanr;

        /// <summary>
        /// True only inside Initialize and Clear. While it is set, the selection setters skip
        /// writing to the session user and calling UpdateUser, and SelectedBusinessUnit raises no
        /// event.
        /// </summary>
        private bool                         IsFrozen;

        #endregion

        #region Properties

        public string UserName
        {
            get => _UserName;
            set => Set(ref _UserName, value);
        }

        public bool RememberLogin
        {
            get => _RememberLogin;
            set => Set(ref _RememberLogin, value);
        }

        public GalsavanUserCollection AssignedUsers
        {
            get => _AssignedUsers;
            set => Set(ref _AssignedUsers, value);
        }

        public GalsavanBusinessUnitCollection BusinessUnits
        {
            get => _BusinessUnits;
            set => Set(ref _BusinessUnits, value);
        }

        public string[] Lanrs
        {
            get => _Lanrs;
            set => Set(ref _Lanrs, value);
        }

        public string[] AssignedLanrs
        {
            get => _AssignedLanrs;
            set => Set(ref _AssignedLanrs, value);
        }


        public bool CanSelectAssignedUser
        {
            get => _CanSelectAssignedUser;
            set => Set(ref _CanSelectAssignedUser, value);
        }

        public bool CanSelectBusinessUnit
        {
            get => _CanSelectBusinessUnit;
            set => Set(ref _CanSelectBusinessUnit, value);
        }

        public bool CanSelectLanr
        {
            get => _CanSelectLanr;
            set => Set(ref _CanSelectLanr, value);
        }

        public bool CanSelectAssignedLanr
        {
            get => _CanSelectAssignedLanr;
            set => Set(ref _CanSelectAssignedLanr, value);
        }


        public GalsavanUser SelectedAssignedUser
        {
            get => _SelectedAssignedUser;
            set
            {
                Set(ref _SelectedAssignedUser, value);
                if (!IsFrozen)
                {
                    Singletons.Session.Current.User.SelectedAssignedUser = value;
                    // Of the five flags, only the fourth is true here. SelectedBusinessUnit sets
                    // only the fifth, and both Lanr setters pass all false.
                    Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, false, true, false, false);
                }
                // This runs even while frozen, so the assigned Lanr list always follows the chosen
                // user (null when none) and the assigned Lanr is chosen again from it.
                AssignedLanrs = SelectedAssignedUser?.Lanrs;
                UpdateSelectedAssignedLanr();
            }
        }

        public GalsavanBusinessUnit SelectedBusinessUnit
        {
            get => _SelectedBusinessUnit;
            set
            {
                Set(ref _SelectedBusinessUnit, value);
                if (!IsFrozen)
                {
                    Singletons.Session.Current.User.SelectedBusinessUnit = value;
                    Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, false, false, true, false);
                    // Raised only for changes made outside Initialize and Clear, so loading or
                    // resetting gives listeners no event.
                    SelectedBusinessUnitChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string SelectedLanr
        {
            get => _SelectedLanr;
            set
            {
                Set(ref _SelectedLanr, value);
                if (!IsFrozen)
                {
                    Singletons.Session.Current.User.SelectedLanr = value;
                    Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, false, false, false, false);
                }
                // Raised even while frozen, so Clear and Initialize also notify listeners about
                // the effective Lanr.
                RaiseEffectiveLanrChanged();
            }
        }

        public string SelectedAssignedLanr
        {
            get => _SelectedAssignedLanr;
            set
            {
                Set(ref _SelectedAssignedLanr, value);
                // Unlike the other selection setters, this one also requires a logged-in session
                // before it writes back.
                if (!IsFrozen && Singletons.Session.Current.IsLoggedIn)
                {
                    Singletons.Session.Current.User.SelectedAssignedLanr = value;
                    Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, false, false, false, false);
                }
                // This tests the session user's SelectedAssignedUser, not this model's, so while
                // frozen it sees what the session already held. When the test passes,
                // CurrentUiConfig is replaced by a new object built from the current one, with a
                // License constructed from that assigned user's UiConfig.License.
                if (Singletons.Session.Current.IsLoggedIn && !Singletons.Session.Current.User.IsDalverex && Singletons.Session.Current.User.SelectedAssignedUser != null)
                {
                    Config.ViewState.CurrentUiConfig = new(Config.ViewState.CurrentUiConfig)
                    {
                        License = new(Singletons.Session.Current.User.SelectedAssignedUser.UiConfig.License)
                    };
                }
                RaiseEffectiveLanrChanged();
            }
        }
        #endregion

        #region Events

        public event EventHandler SelectedBusinessUnitChanged;
        public event EventHandler EffectiveLanrChanged;

        #endregion

        #region Public Methods

        public void Initialize()
        {
            // Starts from a reset state, so any picker that is not enabled below stays disabled
            // with null list and selection.
            Clear();

            try
            {
                IsFrozen = true;

                // A count of zero also enables the picker; only exactly one assigned user keeps it
                // off. Setting SelectedAssignedUser here also fills AssignedLanrs and selects an
                // assigned Lanr.
                if (!Singletons.Session.Current.User.IsDalverex && Singletons.Session.Current.User.AssignedUsers.Count != 1)
                {
                    CanSelectAssignedUser = true;
                    AssignedUsers = Singletons.Session.Current.User.AssignedUsers;
                    SelectedAssignedUser = Singletons.Session.Current.User.SelectedAssignedUser;
                }

                if (Singletons.Session.Current.User.BusinessUnits.Count != 1)
                {
                    CanSelectBusinessUnit = true;
                    BusinessUnits = Singletons.Session.Current.User.BusinessUnits;
                    SelectedBusinessUnit = Singletons.Session.Current.User.SelectedBusinessUnit;
                }

                // This test uses LanrCount, not the length of the Lanrs array.
                if (Singletons.Session.Current.User.LanrCount > 1)
                {
                    CanSelectLanr = true;
                    Lanrs = Singletons.Session.Current.User.Lanrs;
                    // Keeps the saved Lanr if the list contains it, otherwise takes the first
                    // entry. For example, Lanrs {"A","B"} with saved "C" selects "A", and an empty
                    // or null list selects null.
                    SelectedLanr = Lanrs?.Contains(Singletons.Session.Current.User?.SelectedLanr) == true ? Singletons.Session.Current.User?.SelectedLanr : Lanrs?.FirstOrDefault();
                }

                if (AssignedLanrs?.Length > 1)
                {
                    UpdateSelectedAssignedLanr();
                }

            }
            finally
            {
                // Reset in finally, so an exception while reading the session cannot leave the
                // setters permanently silent.
                IsFrozen = false;
            }
        }

        /// <summary>
        /// Disables every picker and nulls every list and selection without touching the session.
        /// Nulling SelectedAssignedUser also runs UpdateSelectedAssignedLanr, which leaves
        /// AssignedLanrs null and CanSelectAssignedLanr false.
        /// </summary>
        public void Clear()
        {
            try
            {
                IsFrozen = true;
                CanSelectAssignedUser        = false;
                CanSelectBusinessUnit        = false;
                CanSelectLanr                = false;
                CanSelectAssignedLanr        = false;
                AssignedUsers                = null;
                BusinessUnits                = null;
                Lanrs                        = null;
                AssignedLanrs                = null;
                SelectedAssignedUser         = null;
                SelectedBusinessUnit         = null;
                SelectedLanr                 = null;
                SelectedAssignedLanr         = null;
            }
            finally
            {
                IsFrozen = false;
            }
        }

        #endregion

        #region Non-public Methods

        /// <summary>
        /// Returns false for a null or single-entry list, because the lifted comparison null &gt; 1
        /// is false. With one entry the picker is disabled, but that entry still becomes the
        /// selection. The saved assigned Lanr is kept if the list contains it; otherwise the first
        /// entry is used, or null for a null or empty list.
        /// </summary>
        private void UpdateSelectedAssignedLanr()
        {
            CanSelectAssignedLanr = AssignedLanrs?.Length > 1;
            SelectedAssignedLanr = AssignedLanrs?.Contains(Singletons.Session.Current.User?.SelectedAssignedLanr) == true ? Singletons.Session.Current.User?.SelectedAssignedLanr : AssignedLanrs?.FirstOrDefault();
        }

        private void RaiseEffectiveLanrChanged()
        {
            EffectiveLanrChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
