/*
 * Backs a popup that links users to a business unit, loading every business unit and user through
 * the session's user management client at construction. Choosing a BusinessUnit ticks its current
 * members, snapshots their ids and refreshes the view's select-all state, so View and Users must
 * be set before any unit is chosen. The search command hides users that do not match its text and
 * refreshes the same state.
 */
using System.Linq;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Entities;
using ObnoNix.Models;

namespace Galsavan
{
    public sealed class PopupBusinessUnitViewModel : ViewModelBase
    {
        private GalsavanBusinessUnit _BusinessUnit;
        private GalsavanBusinessUnitCollection _BusinessUnits;
        private GalsavanUserCollection _Users;


        public PopupBusinessUnit View { get; private set; }

        public Command<string> SearchUsersCommand
        {
            get { return RegisterCommand(() => SearchUsersCommand, () => new Command<string>(SearchUsersCommand_Execute)); }
        }


        public GalsavanBusinessUnit BusinessUnit
        {
            get { return _BusinessUnit; }
            set
            {
                Set(ref _BusinessUnit, value, nameof(BusinessUnit));

                // A null unit still raises the change notification but leaves the ticks and
                // PreviousUserIds as they were.
                if (BusinessUnit != null)
                {
                    Users.ForEach(user => user.IsChecked = user.BusinessUnits.FindById(BusinessUnit.Id) != null);
                    // Snapshot of the ids ticked by the loop above, taken before the user edits
                    // any tick.
                    PreviousUserIds = Users.SelectChecked().GetIds().ToArray();
                    View.UpdateSelectAll();
                }
            }
        }

        public GalsavanBusinessUnitCollection BusinessUnits
        {
            get { return _BusinessUnits; }
            set { Set(ref _BusinessUnits, value, nameof(BusinessUnits)); }
        }

        public GalsavanUserCollection Users
        {
            get { return _Users; }
            set { Set(ref _Users, value, nameof(Users)); }
        }

        public int[] PreviousUserIds { get; set; }


        public PopupBusinessUnitViewModel(PopupBusinessUnit view)
        {
            View = view;
            BusinessUnits = Singletons.Session.UserManagementClient.GetBusinessUnits();
            Users = Singletons.Session.UserManagementClient.GetUsers();
        }


        private void SearchUsersCommand_Execute(string parameter)
        {
            SearchUsers(Users, parameter);
            View.UpdateSelectAll();
        }

        /// <summary>
        /// The user search of this popup and of PopupRole.
        /// </summary>
        internal static void SearchUsers(GalsavanUserCollection users, string parameter)
        {
            foreach (GalsavanUser user in users)
            {
                // Empty or whitespace text shows everyone; otherwise the trimmed text must occur
                // in DisplayName or Email, ignoring case, so " ann " shows a user named Joanna. A
                // null Email gives null from ?. and == true turns that into no match.
                user.IsVisible = parameter.IsNullOrWhiteSpace() ||
                    user.DisplayName.Contains(parameter.Trim(), SpecialStringComparisons.OrdinalWithDefaultIgnoreCase) ||
                    user.Email?.Contains(parameter.Trim(), SpecialStringComparisons.OrdinalWithDefaultIgnoreCase) == true;
            }
        }
    }
}
