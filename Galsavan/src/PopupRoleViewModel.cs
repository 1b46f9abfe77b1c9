using System.Collections.Generic;
using System.Linq;
using GalsavanData.UserManagement.Entities;
using ObnoNix.Models;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// Holds the role edited by PopupRole, every privilege grouped for check boxes, and all users
    /// with the members of the role checked.
    /// </summary>
    public sealed class PopupRoleViewModel : ViewModelBase
    {
        private GalsavanRole _Role;
        private GalsavanUserCollection _Users;
        private List<PopupRolePrivilegeGroup> _Privileges;

        public PopupRole View { get; private set; }

        public Command<string> SearchUsersCommand
        {
            get { return RegisterCommand(() => SearchUsersCommand, () => new Command<string>(SearchUsersCommand_Execute)); }
        }

        public GalsavanRole Role
        {
            get { return _Role; }
            set
            {
                Set(ref _Role, value);

                // Users, Privileges and View must already be set, which the constructor does.
                // Setting Role to null leaves the earlier check marks as they are.
                if (Role != null)
                {
                    // The role's privileges and members are checked; PreviousUserIds keeps the
                    // members at load time for the "Users" validation.
                    var privilegeIds = Role.Privileges?.Select(privilege => privilege.Id).ToArray() ?? new int[0];
                    // The cast relies on every item's DataContext being a GalsavanPrivilege, which
                    // the constructor guarantees. An item built with any other context would throw
                    // InvalidCastException here.
                    Privileges.SelectMany(group => group.Items).ForEach(item => item.IsChecked = privilegeIds.Contains(((GalsavanPrivilege)item.DataContext).Id));
                    Users.ForEach(user => user.IsChecked = user.Roles.FindById(Role.Id) != null);
                    // This is taken after the check marks are set, so it holds exactly the role's
                    // members at load time.
                    PreviousUserIds = Users.SelectChecked().GetIds().ToArray();
                    View.UpdateSelectAll();
                }
            }
        }

        public GalsavanUserCollection Users
        {
            get { return _Users; }
            set { Set(ref _Users, value); }
        }

        public List<PopupRolePrivilegeGroup> Privileges
        {
            get { return _Privileges; }
            set { Set(ref _Privileges, value); }
        }

        public int[] PreviousUserIds { get; set; }

        public PopupRoleViewModel(PopupRole view)
        {
            View = view;
            Users = Singletons.Session.UserManagementClient.GetUsers();
            // There is one group per distinct privilege.Group. Item text falls back to Name when
            // Description is null. Privileges in groups A, A, B give two groups holding 2 and 1
            // items.
            Privileges = Singletons.Session.UserManagementClient.GetPrivileges()
                .GroupBy(privilege => privilege.Group)
                .Select(group => new PopupRolePrivilegeGroup(group.Key, group.Select(privilege => new PopupRolePrivilegeItem(privilege.Description ?? privilege.Name, privilege))))
                .ToList();
        }

        private void SearchUsersCommand_Execute(string parameter)
        {
            PopupBusinessUnitViewModel.SearchUsers(Users, parameter);
            // The select-all state is refreshed because the search changes the user list, as in
            // the Role setter.
            View.UpdateSelectAll();
        }
    }

    public sealed class PopupRolePrivilegeGroup
    {
        public PopupRolePrivilegeGroup(string name, IEnumerable<PopupRolePrivilegeItem> items)
        {
            Name = name;
            // ToList enumerates the lazy Select once. Enumerating it again would build new item
            // objects, and check marks set on the old ones would be lost.
            Items = items.ToList();
        }

        public string Name { get; }

        public List<PopupRolePrivilegeItem> Items { get; }
    }

    /// <summary>
    /// A check box line for one privilege; DataContext is the GalsavanPrivilege.
    /// </summary>
    public sealed class PopupRolePrivilegeItem : ObservableObject
    {
        private bool _IsChecked;

        public PopupRolePrivilegeItem(string text, object dataContext)
        {
            Text = text;
            DataContext = dataContext;
        }

        public string Text { get; }

        public object DataContext { get; }

        public bool IsChecked
        {
            get { return _IsChecked; }
            set { Set(ref _IsChecked, value); }
        }
    }
}
