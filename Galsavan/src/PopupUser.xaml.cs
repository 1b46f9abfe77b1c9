/*
 * Dialog for creating, cloning or editing a local user, reachable only through the static
 * factories Edit, Create and Clone. Each factory assigns ViewModel.User, whose setter in
 * PopupUserViewModel rebuilds the selectable assigned users and the check marks on roles and
 * business units. PopupUser_Validate checks one field per key against the view model. OnValidate
 * copies the checked assigned users, roles and business units back into the user; OnSave creates
 * or updates it and refreshes the session when the current user is affected. OnGetState yields a
 * snapshot of every editable value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using GalsavanData;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended;
using ValbeRia.Entities;

namespace Galsavan
{
    public partial class PopupUser : EditPopupBase
    {
        public PopupUserViewModel ViewModel { get; private set; }

        /// <summary>
        /// Private, so instances come only from the factories; the view model is created before
        /// InitializeComponent and its constructor loads all users, roles and business units.
        /// </summary>
        private PopupUser()
        {
            ViewModel = new PopupUserViewModel(this);

            InitializeComponent();
        }

        private void PopupUser_Opened(object sender, EventArgs e)
        {
            // One of four titles, chosen from IsCreate and the user's IsVidal flag.
            Title = IsCreate ? ViewModel.User.IsVidal ? "Arzt anlegen" : "Mitarbeiter anlegen" : ViewModel.User.IsVidal ? "Arzt bearbeiten" : "Mitarbeiter bearbeiten";
        }

        public static PopupUser Edit(Int32 userId)
        {
            // The nested initializer assigns User after the constructor has run, so the view
            // model's User setter marks the loaded user's assigned users, roles and business units
            // as checked.
            return new PopupUser { ViewModel = { User = Singletons.Session.UserManagementClient.GetUser(userId) } };
        }

        public static PopupUser Create(Boolean isVidal)
        {
            PopupUser popup = new PopupUser
            {
                IsCreate = true,
                ViewModel =
                {
                    User = new GalsavanUser
                    {
                        IsVidal = isVidal
                    }
                }
            };

            // The User setter ran while the new user's AssignedUsers was still empty, so the
            // preselection of every user whose IsVidal differs is added here and then checked.
            popup.ViewModel.User.AssignedUsers.AddRange(popup.ViewModel.Users.Where(u => u.IsVidal != popup.ViewModel.User.IsVidal));
            popup.ViewModel.User.AssignedUsers.SetChecked(true);

            // With exactly one role, it is preselected.
            if (popup.ViewModel.Roles.Count == 1)
            {
                popup.ViewModel.Roles.First().IsChecked = true;
            }

            // A business unit is preselected only when there is exactly one top-level unit and it
            // has no child units.
            if (popup.ViewModel.BusinessUnits.Count == 1 && popup.ViewModel.BusinessUnits.First().BusinessUnits.None())
            {
                popup.ViewModel.BusinessUnits.First().IsChecked = true;
            }

            return popup;
        }

        public static PopupUser Clone(Int32 userId)
        {
            PopupUser popup = new PopupUser
            {
                IsCreate = true,
                ViewModel =
                {
                    User = Singletons.Session.UserManagementClient.GetUser(userId)
                }
            };
            // With Id 0 the duplicate checks no longer exclude the source user, so its user name
            // and email count as taken until changed; the self checks on IsActive and Roles no
            // longer match the current user either. OnSave creates a new user because IsCreate is
            // set.
            popup.ViewModel.User.Id = 0;

            return popup;
        }

        private void chkAllAssignedUsers_CheckedChanged(Object sender, RoutedEventArgs e)
        {
            // Reads .Value, so the check box must be checked or unchecked here, not indeterminate.
            Boolean value = chkAllAssignedUsers.IsChecked.Value;
            // Only rows left visible by the assigned-user search are changed.
            ViewModel.AssignedUsers.SelectVisible(true).SetChecked(value);
            // Written again after the rows change, in case the per-row handler rewrote this box
            // through UpdateSelectAll meanwhile.
            chkAllAssignedUsers.IsChecked = value;
        }

        private void chkAssignedUser_CheckedChanged(Object sender, RoutedEventArgs e)
        {
            // Recomputes the select-all box after a single row changes.
            UpdateSelectAll();
        }

        private void PopupUser_Validate(Object sender, ValidationEventArgs e)
        {
            // Each case sets at most one message; duplicate checks compare against the other users
            // by leaving out the edited user's own Id.
            switch (e.Key)
            {
                case "UserName":
                {
                    if (!DataValidation.Mandatory(ViewModel.User.UserName))
                    {
                        e.ErrorMessage = "Benutzername ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.UserName(ViewModel.User.UserName))
                    {
                        e.ErrorMessage = "Benutzername muss alphanumerisch sein";
                    }
                    else if (!DataValidation.NoDuplicate(ViewModel.User.UserName, ViewModel.Users.Where(u => u.Id != ViewModel.User.Id).Select(u => u.UserName), false, false))
                    {
                        e.ErrorMessage = "Dieser Benutzername ist bereits in Verwendung";
                    }

                    break;
                }
                case "Email":
                {
                    // Email is mandatory only for IsVidal users; for others the mandatory check is
                    // skipped and the remaining checks decide.
                    if (ViewModel.User.IsVidal && !DataValidation.Mandatory(ViewModel.User.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.EmailAddress(ViewModel.User.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                    }
                    else if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.User.Email))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                    }
                    else if (!DataValidation.NoDuplicate(ViewModel.User.Email, ViewModel.Users.Where(u => u.Id != ViewModel.User.Id).Select(u => u.Email), true, true))
                    {
                        e.ErrorMessage = "Diese E-Mail-Adresse ist bereits in Verwendung";
                    }

                    break;
                }
                case "IsActive":
                {
                    // Stops users from deactivating their own account; with no current user the Id
                    // comparison is false and the check is skipped.
                    if (ViewModel.User.Id == Singletons.Session.Current.User?.Id && !ViewModel.User.IsActive)
                    {
                        e.ErrorMessage = "Sie können Ihren eigenen Zugang nicht deaktivieren, da Sie sich nicht mehr anmelden könnten";
                    }

                    break;
                }
                case "Phone":
                {
                    if (!DataValidation.PhoneNumber(ViewModel.User.Phone))
                    {
                        e.ErrorMessage = "Telefonnummer ist ungültig";
                    }

                    break;
                }
                // The key is "City", but the zip code is the value that gets validated.
                case "City":
                {
                    if (!DataValidation.ZipCode(ViewModel.User.ZipCode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                    }

                    break;
                }
                case "Lanr1":
                {
                    // LANR 1 is required and validated only for IsVidal users; for others any
                    // value passes.
                    if (ViewModel.User.IsVidal && !DataValidation.Mandatory(ViewModel.User.Lanr1))
                    {
                        e.ErrorMessage = "LANR ist ein Pflichtfeld";
                    }
                    else if (ViewModel.User.IsVidal && !DataValidation.Lanr(ViewModel.User.Lanr1))
                    {
                        e.ErrorMessage = "LANR ist ungültig";
                    }

                    break;
                }
                // Each further LANR is compared with the ones before it: Lanr2 with the first,
                // Lanr5 with the first four through Lanrs.Take(4).
                case "Lanr2":
                {
                    if (!DataValidation.Lanr(ViewModel.User.Lanr2))
                    {
                        e.ErrorMessage = "LANR ist ungültig";
                    }
                    else if (!DataValidation.NoDuplicate(ViewModel.User.Lanr2, ViewModel.User.Lanrs.Take(1), true, true))
                    {
                        e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
                    }

                    break;
                }
                case "Lanr3":
                {
                    if (!DataValidation.Lanr(ViewModel.User.Lanr3))
                    {
                        e.ErrorMessage = "LANR ist ungültig";
                    }
                    else if (!DataValidation.NoDuplicate(ViewModel.User.Lanr3, ViewModel.User.Lanrs.Take(2), true, true))
                    {
                        e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
                    }

                    break;
                }
                case "Lanr4":
                {
                    if (!DataValidation.Lanr(ViewModel.User.Lanr4))
                    {
                        e.ErrorMessage = "LANR ist ungültig";
                    }
                    else if (!DataValidation.NoDuplicate(ViewModel.User.Lanr4, ViewModel.User.Lanrs.Take(3), true, true))
                    {
                        e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
                    }

                    break;
                }
                case "Lanr5":
                {
                    if (!DataValidation.Lanr(ViewModel.User.Lanr5))
                    {
                        e.ErrorMessage = "LANR ist ungültig";
                    }
                    else if (!DataValidation.NoDuplicate(ViewModel.User.Lanr5, ViewModel.User.Lanrs.Take(4), true, true))
                    {
                        e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
                    }

                    break;
                }
                case "AssignedUsers":
                {
                    // A user who is not IsVidal must be assigned to at least one user.
                    if (!ViewModel.User.IsVidal && ViewModel.User.AssignedUsers.None())
                    {
                        e.ErrorMessage = "Die Auswahl von mindestens einem zugewiesenen Arzt ist erforderlich";
                    }
                    else if (ViewModel.User.IsVidal && ViewModel.AssignedUsers.SelectChecked(false).Any(u => u.AssignedUsers.None(u2 => u2.Id != ViewModel.User.Id)))
                    {
                        e.ErrorMessage = "Die aktuelle Auswahl würde dazu führen, dass ein oder mehrere Mitarbeiter keinem Arzt mehr zugeordnet wären";
                    }

                    break;
                }
                case "Roles":
                {
                    if (ViewModel.User.Roles.None())
                    {
                        e.ErrorMessage = "Die Auswahl von mindestens einer Gruppe ist erforderlich";
                    }
                    else if (ViewModel.User.Id == Singletons.Session.Current.User?.Id && ViewModel.User.Roles.None(role => role.PrivilegeNames.Contains("Admin.Users")))
                    {
                        e.ErrorMessage = "Die aktuelle Auswahl würde dazu führen, dass Sie sich nicht mehr als Administrator anmelden könnten";
                    }

                    break;
                }
                case "BusinessUnits":
                {
                    if (ViewModel.User.BusinessUnits.None())
                    {
                        e.ErrorMessage = "Die Auswahl von mindestens einer Organisation ist erforderlich";
                    }

                    break;
                }
                default: throw new ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }

        protected override void OnValidate()
        {
            // An empty user name takes focus first, then focus ends on the save button.
            if (String.IsNullOrEmpty(txtUserName.Text))
            {
                txtUserName.Focus();
            }
            btnSave.Focus();

            ViewModel.User.Wellform();

            // The user's collections are rebuilt from the current check marks; the
            // "AssignedUsers", "Roles" and "BusinessUnits" validation cases read these
            // collections.
            ViewModel.User.AssignedUsers.Clear();
            ViewModel.User.AssignedUsers.AddRange(ViewModel.AssignedUsers.SelectChecked(true));

            ViewModel.User.Roles.Clear();
            ViewModel.User.Roles.AddRange(ViewModel.Roles.SelectChecked(true));

            ViewModel.User.BusinessUnits.Clear();
            // The unit tree is flattened so checked child units count as well as top-level ones.
            ViewModel.User.BusinessUnits.AddRange(ViewModel.BusinessUnits.FlattenHierarchy().SelectChecked(true));
        }

        protected override void OnSave()
        {
            if (IsCreate)
            {
                Singletons.Session.UserManagementClient.CreateUser(ViewModel.User);
            }
            else
            {
                Singletons.Session.UserManagementClient.UpdateUser(ViewModel.User, true, false, true, true, true);
            }
            // When users edit themselves, the session is refreshed to pick up the change.
            if (ViewModel.User.Id == Singletons.Session.Current.User?.Id)
            {
                Singletons.Session.Current.Refresh();
            }
            // Reloads the current user when the edited user is among its assigned users; "??
            // false" covers a missing current user or assignment list.
            if (Singletons.Session.Current.User?.AssignedUsers?.Any(elem => elem.Id == ViewModel.User.Id) ?? false)
            {
                Singletons.Session.Current.User = Singletons.Session.UserManagementClient.GetUser(Singletons.Session.Current.User.Id);
            }

            // Closes first, then raises Saved.
            Close();
            RaiseSaved();
        }

        protected override IEnumerable OnGetState()
        {
            // Yields the editable values in a fixed order, so two snapshots of the same popup line
            // up item by item.
            yield return ViewModel.User.UserName;
            yield return ViewModel.User.Email;
            yield return ViewModel.User.IsActive;
            yield return ViewModel.User.FirstName;
            yield return ViewModel.User.LastName;
            yield return ViewModel.User.Salutation;
            yield return ViewModel.User.Title;
            yield return ViewModel.User.Phone;
            yield return ViewModel.User.Street;
            yield return ViewModel.User.ZipCode;
            yield return ViewModel.User.City;
            yield return ViewModel.User.Lanr1;
            yield return ViewModel.User.Lanr2;
            yield return ViewModel.User.Lanr3;
            yield return ViewModel.User.Lanr4;
            yield return ViewModel.User.Lanr5;
            yield return ViewModel.User.TelematikId;
            // Every listed user, role and business unit yields its Id followed by its check state.
            foreach (GalsavanUser user in ViewModel.AssignedUsers)
            {
                yield return user.Id;
                yield return user.IsChecked;
            }
            foreach (GalsavanRole role in ViewModel.Roles)
            {
                yield return role.Id;
                yield return role.IsChecked;
            }
            foreach (GalsavanBusinessUnit businessUnit in ViewModel.BusinessUnits.FlattenHierarchy())
            {
                yield return businessUnit.Id;
                yield return businessUnit.IsChecked;
            }
        }

        public void UpdateSelectAll()
        {
            // Sets the select-all box from the check states of the visible assigned users only,
            // matching what the select-all handler changes.
            chkAllAssignedUsers.IsChecked = ViewModel.AssignedUsers.SelectVisible(true).GetCheckedState();
        }
    }
}
