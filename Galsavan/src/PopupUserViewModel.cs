/*
 * View model behind PopupUser. It holds the popup, the full user, role and business-unit lists
 * loaded once at construction, and the user being edited. Setting User rebuilds the list of users
 * offered for assignment, sets IsChecked on assignable users, roles and business units from the
 * user's own collections, and asks the popup to refresh its select-all box; PopupUser copies the
 * check marks back into the user during OnValidate. The LANR commands change the user and save it
 * at once, and the search command hides non-matching assigned-user rows.
 */
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ObnoNix;
using GalsavanData.UserManagement.Entities;
using ValbeRia.Entities;

namespace Galsavan
{
    public sealed class PopupUserViewModel : ObnoNix.Models.ViewModelBase
    {
        private GalsavanData.UserManagement.Entities.GalsavanUser _User;
        private GalsavanData.Dalverex.Entities.DalverexProfession _Profession;
        private GalsavanData.Dalverex.Entities.DalverexDiscipline _Discipline;
        private GalsavanData.UserManagement.Entities.GalsavanUserCollection _Users;
        private GalsavanData.UserManagement.Entities.GalsavanUserCollection _AssignedUsers;
        private GalsavanData.UserManagement.Entities.GalsavanRoleCollection _Roles;
        private GalsavanData.UserManagement.Entities.GalsavanBusinessUnitCollection _BusinessUnits;
        private bool _IsNewsletterOrdered;
        /// <summary>
        /// Kept so list changes can refresh the popup's select-all check box.
        /// </summary>
        public PopupUser View
        {
            get;
            private set;
        }

        public Command AddLanrCommand => RegisterCommand(() => new Command(AddLanrCommand_Execute));
        public Command<int> RemoveLanrCommand => RegisterCommand(() => new Command<int>(RemoveLanrCommand_Execute));
        public Command<string> SearchAssignedUsersCommand => RegisterCommand(() => new Command<string>(SearchAssignedUsersCommand_Execute));

        /// <summary>
        /// The setter relies on Users, Roles, BusinessUnits and View already being set, which the
        /// constructor does before any factory assigns User.
        /// </summary>
        public GalsavanData.UserManagement.Entities.GalsavanUser User
        {
            get { return _User; }
            set
            {
                Set(ref _User, value);
                // Assigning null only stores it and leaves the previous lists and check marks as
                // they were.
                if (User != null)
                {
                    // Only users whose IsDalverex differs from the edited user's are offered for
                    // linking, so a user never appears in its own list.
                    AssignedUsers = new GalsavanData.UserManagement.Entities.GalsavanUserCollection(Users.Where(u => u.IsDalverex != User.IsDalverex));
                    // Each entry is checked when the user's own collection holds an entry with the
                    // same Id; business units are matched across the whole flattened tree.
                    AssignedUsers.ForEach(user => user.IsChecked = User.AssignedUsers.FindById(user.Id) != null);
                    Roles.ForEach(role => role.IsChecked = User.Roles.FindById(role.Id) != null);
                    BusinessUnits.FlattenHierarchy().ForEach(businessUnit => businessUnit.IsChecked = User.BusinessUnits.FindById(businessUnit.Id) != null);

                    // Profession and discipline are looked up only for IsDalverex users.
                    if (User.IsDalverex)
                    {
                        Profession = DataLookup.GetProfession(User.ProfessionId);
                        Discipline = DataLookup.GetDiscipline(User.DisciplineId);
                    }

                    // The list of assigned users was just replaced, so the select-all box is
                    // recomputed.
                    View.UpdateSelectAll();
                }
            }
        }
        public GalsavanData.UserManagement.Entities.GalsavanUserCollection Users
        {
            get { return _Users; }
            set { Set(ref _Users, value); }
        }
        public GalsavanData.Dalverex.Entities.DalverexProfession Profession
        {
            get { return _Profession; }
            set { Set(ref _Profession, value); }
        }
        public GalsavanData.Dalverex.Entities.DalverexDiscipline Discipline
        {
            get { return _Discipline; }
            set { Set(ref _Discipline, value); }
        }
        public GalsavanData.UserManagement.Entities.GalsavanUserCollection AssignedUsers
        {
            get { return _AssignedUsers; }
            set { Set(ref _AssignedUsers, value); }
        }
        public GalsavanData.UserManagement.Entities.GalsavanRoleCollection Roles
        {
            get { return _Roles; }
            set { Set(ref _Roles, value); }
        }
        public GalsavanData.UserManagement.Entities.GalsavanBusinessUnitCollection BusinessUnits
        {
            get { return _BusinessUnits; }
            set { Set(ref _BusinessUnits, value); }
        }

        public PopupUserViewModel(PopupUser view)
            : base()
        {
            // View is set first because the User setter calls back into it.
            View = view;
            Users = Singletons.Session.UserManagementClient.GetUsers();
            Roles = Singletons.Session.UserManagementClient.GetRoles();
            BusinessUnits = Singletons.Session.UserManagementClient.GetBusinessUnits();
        }

        private void AddLanrCommand_Execute()
        {
            // Appends an empty LANR after the last one and saves the user right away, apart from
            // the popup's save.
            User.SetLanr(User.LanrCount + 1, "");

            // The session user's SelectedAssignedUser is set to the edited user before the update
            // is sent.
            Singletons.Session.Current.User.SelectedAssignedUser = User;
            Singletons.Session.UserManagementClient.UpdateUser(User, User.IsDalverex, false, false, false, false);
        }

        private void RemoveLanrCommand_Execute(int parameter)
        {
            // Removes the LANR at the given position and saves right away, as
            // AddLanrCommand_Execute does.
            User.RemoveLanr(parameter);

            Singletons.Session.Current.User.SelectedAssignedUser = User;
            Singletons.Session.UserManagementClient.UpdateUser(User, User.IsDalverex, false, false, false, false);
        }

        private void SearchAssignedUsersCommand_Execute(string parameter)
        {
            foreach (var user in AssignedUsers)
            {
                // A row stays visible when the filter is blank, or its display name or email
                // contains the trimmed filter, ignoring case; " mül " matches "Müller", and a null
                // email never matches.
                user.IsVisible = parameter.IsNullOrWhiteSpace() || user.DisplayName.Contains(parameter.Trim(), SpecialStringComparisons.InvariantCultureIgnoreCase) ||
                    user.Email?.Contains(parameter.Trim(), SpecialStringComparisons.InvariantCultureIgnoreCase) == true;
            }
            // Visibility changed, so the select-all box is recomputed over the rows now visible.
            View.UpdateSelectAll();
        }
    }
}
