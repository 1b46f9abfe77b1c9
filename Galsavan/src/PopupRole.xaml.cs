/*
 * A WPF popup that creates, edits or clones a user role, and chooses which privileges and users
 * belong to it. The factory methods load the role or make a new one. The checkbox handlers keep
 * the select-all box in step with the visible users. Validation simulates the edited role set so
 * the signed-in user keeps the "Admin.Roles" privilege and no user is left without a role.
 * OnValidate copies the checked privileges into the role, and OnSave sends the role and the
 * checked user ids to the user management client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoNix;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.Extensions;
using ValbeRia.Entities;

namespace Galsavan
{
	public partial class PopupRole : EditPopupBase
	{
		#region Properties

		public PopupRoleViewModel ViewModel { get; private set; }

		#endregion

		#region Construction and Destruction

		private PopupRole()
		{
			// The view model is created before InitializeComponent, so it already exists when the
			// XAML is loaded.
			ViewModel = new PopupRoleViewModel(this);

			InitializeComponent();
		}

		/// <summary>Constructs a popup window to edit the specified entity.</summary>
		public static PopupRole Edit(int roleId)
		{
			// The object initializer runs after the private constructor, so the nested initializer
			// sets Role on the view model that constructor created.
			return new PopupRole { ViewModel = { Role = Singletons.Session.UserManagementClient.GetRole(roleId) } };
		}

		/// <summary>Constructs a popup window to create a new entity.</summary>
		public static PopupRole Create()
		{
			return new PopupRole { IsCreate = true, ViewModel = { Role = new GalsavanRole() } };
		}

		/// <summary>Constructs a popup window to create a new entity based on an existing one.</summary>
		public static PopupRole Clone(int roleId)
		{
			var popup = new PopupRole { IsCreate = true, ViewModel = { Role = Singletons.Session.UserManagementClient.GetRole(roleId) } };
			// Resetting Id to 0 makes the loaded copy a new role, which OnSave passes to
			// CreateRole because IsCreate is true.
			popup.ViewModel.Role.Id = 0;
			return popup;
		}

		#endregion

		#region Events

		private void chkAllUsers_CheckedChanged(object sender, RoutedEventArgs e)
		{
			var check = chkAllUsers.IsChecked.Value;

			// Only visible users change; users hidden from the list keep their current state.
			ViewModel.Users.SelectVisible().SetChecked(check);
			// Sets the clicked state again after the items change, since each item's handler calls
			// UpdateSelectAll.
			chkAllUsers.IsChecked = check;
		}

		private void chkUser_CheckedChanged(object sender, RoutedEventArgs e)
		{
			UpdateSelectAll();
		}

		private void PopupRole_Validate(object sender, ValidationEventArgs e)
		{
			switch (e.Key)
			{
				case "Name":

					if (!DataValidation.Mandatory(ViewModel.Role.Name))
					{ e.ErrorMessage = "Name ist ein Pflichtfeld"; return; }

					break;

				case "Privileges":

					// Fails when none of the signed-in user's roles would still grant
					// "Admin.Roles" once the edited role replaces its stored version.
					if (Singletons.Session.Current.IsLoggedIn && GetRolesPreviewForUser(false).None(role => role.PrivilegeNames.Contains("Admin.Roles"))) { e.ErrorMessage = "Die aktuelle Auswahl würde dazu führen, dass Sie sich nicht mehr als Administrator anmelden könnten"; return; }

					break;

				case "Users":

					// These are users who were in the previous assignment but are now unchecked.
					// If users 3 and 5 were assigned and only 5 is still checked, user 3 is
					// returned.
					var previousUsers = ViewModel.Users.FindByIds(ViewModel.PreviousUserIds.Except(ViewModel.Users.SelectChecked().GetIds().ToArray()));

					// A removed user whose only role is this one would end up with no role at all.
					if (previousUsers.Any(user => user.Roles.Count == 1 && user.Roles.First().Id == ViewModel.Role.Id)) { e.ErrorMessage = "Einer oder mehrere Benutzer wurden entfernt, die ansonsten keiner Gruppe mehr zugeordnet wären"; return; }

					if (Singletons.Session.Current.IsLoggedIn)
					{
						if (GetRolesPreviewForUser(true).None(role => role.PrivilegeNames.Contains("Admin.Roles"))) { e.ErrorMessage = "Die aktuelle Auswahl würde dazu führen, dass Sie sich nicht mehr als Administrator anmelden könnten"; return; }
					}

					break;

				default: throw new ArgumentException("Validation key '" + e.Key + "' not found.");
			}

			// Fetches every role and swaps the stored version of this role for the edited one. If
			// checkRemoveSelf is true and the signed-in user is unchecked, the role is dropped
			// instead. A new role not yet stored leaves the list unchanged. The result keeps only
			// the roles matching the signed-in user's roles.
			GalsavanRoleCollection GetRolesPreviewForUser(bool checkRemoveSelf)
			{
				var isCurrentUser = ViewModel.Users.Any(user => !user.IsChecked && user.Id == Singletons.Session.Current.User?.Id);

				// load copy of all roles from DB
				var allRoles = Singletons.Session.UserManagementClient.GetRoles();

				// check if selected role is already in DB
				var roleInDB = allRoles.FindById(ViewModel.Role.Id);

				if (roleInDB != null)
				{
					// replace role in DB with role in view
					allRoles.Remove(roleInDB);

					if (!checkRemoveSelf || !isCurrentUser)
						allRoles.Add(ViewModel.Role);
				}

				// return list of roles assigned to current user
				return new GalsavanRoleCollection(allRoles.FindMatching(Singletons.Session.Current.User.Roles));
			}
		}

		#endregion

		#region Methods

		protected override void OnValidate()
		{
			// Only moves focus to the empty name field; the "Name" validation key reports the
			// error.
			if (string.IsNullOrEmpty(txtName.Text)) { txtName.Focus(); }

			ViewModel.Role.Wellform();
			ViewModel.Role.Privileges.Clear();
			// Flattens the privilege groups and keeps each checked item, whose DataContext holds
			// the privilege.
			ViewModel.Role.Privileges.AddRange(ViewModel.Privileges.SelectMany(priv => priv.Items).Where(privilege => privilege.IsChecked).Select(privilege => (GalsavanPrivilege)privilege.DataContext));
		}

		protected override void OnSave()
		{
			var userIds = ViewModel.Users.SelectChecked().GetIds().ToArray();

			if (IsCreate) Singletons.Session.UserManagementClient.CreateRole(ViewModel.Role, userIds);
			else Singletons.Session.UserManagementClient.UpdateRole(ViewModel.Role, userIds);

			// Refreshes the session so the signed-in user's own roles and privileges reflect the
			// save.
			Singletons.Session.Current.Refresh();

			Close();
			RaiseSaved();
		}

		protected override IEnumerable OnGetState()
		{
			// The values are yielded in a fixed order: name, default flag, then an id and checked
			// pair for each privilege and each user.
			yield return ViewModel.Role.Name;
			yield return ViewModel.Role.IsDefault;

			foreach (var privilege in ViewModel.Privileges.SelectMany(priv => priv.Items))
			{
				yield return ((GalsavanPrivilege)privilege.DataContext).Id;
				yield return privilege.IsChecked;
			}

			foreach (var user in ViewModel.Users)
			{
				yield return user.Id;
				yield return user.IsChecked;
			}
		}

		public void UpdateSelectAll()
		{
			// Takes its state from the visible users only, matching what
			// chkAllUsers_CheckedChanged changes.
			chkAllUsers.IsChecked = ViewModel.Users.SelectVisible().GetCheckedState();
		}

		#endregion
	}
}
