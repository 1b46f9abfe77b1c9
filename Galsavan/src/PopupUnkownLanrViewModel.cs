/*
 * Backs a popup about a user's unknown LANR. The constructor loads the user by id from the
 * session's user management client. The view binds a choice among five LANR slots and a new LANR
 * string. It also shows the user's name with the display name and title.
 */
using ObnoNix.Models;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;

namespace Galsavan
{
    public sealed class PopupUnkownLanrViewModel : ViewModelBase
    {
        #region Fields

        private GalsavanUser _User;
        private SelectedLanrs _SelectedLanr;
        private string _NewUnkownLanr;

        #endregion

        #region Constructors

        public PopupUnkownLanrViewModel(PopupUnkownLanr view, int userId)
        {
            View = view;
            // The user is fetched once here, and User can be null if the lookup yields none.
            User = Singletons.Session.UserManagementClient.GetUser(userId);
        }

        #endregion

        #region Properties

        #region View

        public PopupUnkownLanr View { get; private set; }

        public SelectedLanrs SelectedLanr
        {
            get => _SelectedLanr;
            set => Set(ref _SelectedLanr, value);
        }

        public string NewUnkownLanr
        {
            get => _NewUnkownLanr;
            set => Set(ref _NewUnkownLanr, value);
        }

        /// <summary>
        /// If User is null, both null-conditional parts become empty and the result is " []".
        /// </summary>
        public string UserNameWithFullName => User?.UserName + " [" + User?.DisplayNameWithTitle + "]";

        public GalsavanUser User
        {
            get => _User;
            set => Set(ref _User, value);
        }

        #endregion

        #endregion

        #region Enum

        /// <summary>
        /// None is the first member, so SelectedLanr starts as None until the view sets a slot.
        /// </summary>
        public enum SelectedLanrs
        {
            None,
            Lanr1,
            Lanr2,
            Lanr3,
            Lanr4,
            Lanr5,
        }

        #endregion
    }
}
