/*
 * Backs the admin popup that manages users, roles and business units, which are three lists that
 * bind to collections held by this view model. Every action is a command that is created once
 * through RegisterCommand, and it can run only while the session holds the matching admin
 * privilege. Refresh commands load data in the background and replace the contents of the list in
 * place. Create, edit and clone open child popups, and each of those popups triggers the matching
 * refresh when it is saved. Delete, password, license-cancellation and house-list import/export
 * actions check their preconditions first, talk to the server clients on Singletons.Session, and
 * then update the local collections.
 */
#region Using Directives

using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Data;

using ZalvoVel;
using ZalvoVel.UI;
using ZalvoVel.UI.Dialogs;
using ZalvoVel.UI.Extended;
using ZalvoVel.Extensions;
using ZalvoVel.Text;

using ValbeRia.Entities;
using ValbeRia.IO;

using ObnoNix.Models;
using ObnoNix.UI;

using GalsavanData;
using GalsavanData.Configuration;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal.Results;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using System.IO;
using Galsavan.Properties;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using GalsavanData.Vidal.Entities;

#endregion

namespace Galsavan {
    public sealed class PopupSettingsAdminUsersViewModel : ViewModelBase {
        #region Variables

        private GalsavanUserCollection _Users;
        private GalsavanRoleCollection _Roles;
        private GalsavanBusinessUnitCollection _BusinessUnits;
        /// <summary>
        /// Holds the unit chosen in the view. A new unit is created under it, or without a parent
        /// id when it is null.
        /// </summary>
        private GalsavanBusinessUnit _SelectedBusinessUnit;

        #endregion
        #region Properties

        public PopupSettingsAdminUsers View {
            get;
            private set;
        }

        #region Commands

        #region Users

        /// <summary>
        /// Each command in this group is built lazily by RegisterCommand. Its can-execute check
        /// reads the AdminUsers privilege live, so losing the privilege disables the command
        /// without rebuilding it.
        /// </summary>
        public Command RefreshUsersCommand {
            get { return RegisterCommand(() => RefreshUsersCommand, () => new Command(RefreshUsersCommand_Execute, () => Singletons.Session.Privileges.AdminUsers)); }
        }

        public Command CreateUserCommand {
            get { return RegisterCommand(() => CreateUserCommand, () => new Command(CreateUserCommand_Execute, () => Singletons.Session.Privileges.AdminUsers)); }
        }

        public Command<GalsavanUser> EditUserCommand {
            get { return RegisterCommand(() => EditUserCommand, () => new Command<GalsavanUser>(EditUserCommand_Execute, () => Singletons.Session.Privileges.AdminUsers)); }
        }

        public Command<GalsavanUser> CloneUserCommand {
            get { return RegisterCommand(() => CloneUserCommand, () => new Command<GalsavanUser>(CloneUserCommand_Execute, () => Singletons.Session.Privileges.AdminUsers)); }
        }

        public Command<GalsavanUser> DeleteUserCommand {
            get { return RegisterCommand(() => DeleteUserCommand, () => new Command<GalsavanUser>(DeleteUserCommand_Execute, () => Singletons.Session.Privileges.AdminUsers)); }
        }

        public Command<GalsavanUser> ChangeUserPasswordCommand {
            get { return RegisterCommand(() => ChangeUserPasswordCommand, () => new Command<GalsavanUser>(ChangeUserPasswordCommand_Execute, () => Singletons.Session.Privileges.AdminUsers)); }
        }

        #endregion
        #region Roles

        /// <summary>
        /// Role commands are gated on AdminRoles in the same way as the user commands.
        /// </summary>
        public Command RefreshRolesCommand {
            get { return RegisterCommand(() => RefreshRolesCommand, () => new Command(RefreshRolesCommand_Execute, () => Singletons.Session.Privileges.AdminRoles)); }
        }

        public Command CreateRoleCommand {
            get { return RegisterCommand(() => CreateRoleCommand, () => new Command(CreateRoleCommand_Execute, () => Singletons.Session.Privileges.AdminRoles)); }
        }

        public Command<GalsavanRole> EditRoleCommand {
            get { return RegisterCommand(() => EditRoleCommand, () => new Command<GalsavanRole>(EditRoleCommand_Execute, () => Singletons.Session.Privileges.AdminRoles)); }
        }

        public Command<GalsavanRole> CloneRoleCommand {
            get { return RegisterCommand(() => CloneRoleCommand, () => new Command<GalsavanRole>(CloneRoleCommand_Execute, () => Singletons.Session.Privileges.AdminRoles)); }
        }

        public Command<GalsavanRole> DeleteRoleCommand {
            get { return RegisterCommand(() => DeleteRoleCommand, () => new Command<GalsavanRole>(DeleteRoleCommand_Execute, () => Singletons.Session.Privileges.AdminRoles)); }
        }

        #endregion
        #region BusinessUnits

        /// <summary>
        /// Business unit commands, including the house-list import, export and change log, are all
        /// gated on AdminBusinessUnits.
        /// </summary>
        public Command RefreshBusinessUnitsCommand {
            get { return RegisterCommand(() => RefreshBusinessUnitsCommand, () => new Command(RefreshBusinessUnitsCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command CreateBusinessUnitCommand {
            get { return RegisterCommand(() => CreateBusinessUnitCommand, () => new Command(CreateBusinessUnitCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command<GalsavanBusinessUnit> EditBusinessUnitCommand {
            get { return RegisterCommand(() => EditBusinessUnitCommand, () => new Command<GalsavanBusinessUnit>(EditBusinessUnitCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command<GalsavanBusinessUnit> ExportBusinessUnitHouseListCommand {
            get { return RegisterCommand(() => ExportBusinessUnitHouseListCommand, () => new Command<GalsavanBusinessUnit>(ExportBusinessUnitHouseListCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command<GalsavanBusinessUnit> ImportBusinessUnitHouseListCommand {
            get { return RegisterCommand(() => ImportBusinessUnitHouseListCommand, () => new Command<GalsavanBusinessUnit>(ImportBusinessUnitHouseListCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command<GalsavanBusinessUnit> BusinessUnitHouseListChangeLogCommand {
            get { return RegisterCommand(() => BusinessUnitHouseListChangeLogCommand, () => new Command<GalsavanBusinessUnit>(BusinessUnitHouseListChangeLogCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command<GalsavanBusinessUnit> CloneBusinessUnitCommand {
            get { return RegisterCommand(() => CloneBusinessUnitCommand, () => new Command<GalsavanBusinessUnit>(CloneBusinessUnitCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        public Command<GalsavanBusinessUnit> DeleteBusinessUnitCommand {
            get { return RegisterCommand(() => DeleteBusinessUnitCommand, () => new Command<GalsavanBusinessUnit>(DeleteBusinessUnitCommand_Execute, () => Singletons.Session.Privileges.AdminBusinessUnits)); }
        }

        #endregion

        #endregion
        #region Binding

        public GalsavanUserCollection Users {
            get { return _Users; }
            set { Set(ref _Users, value, "Users"); }
        }

        public GalsavanRoleCollection Roles {
            get { return _Roles; }
            set { Set(ref _Roles, value, "Roles"); }
        }

        public GalsavanBusinessUnitCollection BusinessUnits {
            get { return _BusinessUnits; }
            set { Set(ref _BusinessUnits, value, "BusinessUnits"); }
        }

        public GalsavanBusinessUnit SelectedBusinessUnit {
            get { return _SelectedBusinessUnit; }
            set { Set(ref _SelectedBusinessUnit, value, "SelectedBusinessUnit"); }
        }

        /// <summary>
        /// True only when the app runs in emergency mode and no user is logged in, for example when
        /// the session could not authenticate.
        /// </summary>
        public bool IsEmergencyOffline {
            get { return Config.App.IsEmergency && Singletons.Session.Current.User == null; }
        }

        #endregion

        #endregion
        #region Constructors

        /// <summary>
        /// The three collections are created once here and are never replaced later. The refresh
        /// methods clear and refill them, so bindings to these instances stay valid.
        /// </summary>
        public PopupSettingsAdminUsersViewModel(PopupSettingsAdminUsers view) {
            View = view;

            Users = new GalsavanUserCollection();
            Roles = new GalsavanRoleCollection();
            BusinessUnits = new GalsavanBusinessUnitCollection();
        }

        #endregion
        #region Methods

        private void RefreshUsersCommand_Execute() {
            // Fetches users off the UI thread while a busy indicator covers the user list. The
            // callback then swaps the list contents instead of assigning a new collection.
            Async.Create(Singletons.Session.UserManagementClient.GetUsers).BusyIndicator(View.lstUsers).Run((GalsavanUserCollection users) => {
                Users.Clear();
                Users.AddRange(users);
            });
        }

        private void CreateUserCommand_Execute() {
            PopupUser.Create(false).HandleSaved(RefreshUsersCommand).Show();
        }

        private void EditUserCommand_Execute(GalsavanUser parameter) {
            // When the saved user is the one logged in, the session copy is reloaded from the
            // server so it matches the edit. Without this the session would keep the old user data
            // until the next login.
            PopupUser.Edit(parameter.Id).HandleSaved(() => {
                if (Singletons.Session.Current.IsLoggedIn && Singletons.Session.Current.User.Id == parameter.Id)
                    Singletons.Session.Current.User = Singletons.Session.UserManagementClient.GetUser(Singletons.Session.Current.User.Id);

                RefreshUsersCommand.Execute();
            }).Show();
        }

        private void CloneUserCommand_Execute(GalsavanUser parameter) {
            PopupUser.Clone(parameter.Id).HandleSaved(RefreshUsersCommand).Show();
        }

        private void DeleteUserCommand_Execute(GalsavanUser parameter) {
            // Users who are not Vidal may not delete Vidal users. When no user is logged in, the
            // null-conditional makes the comparison false, so this check is skipped.
            if (Singletons.Session.Current.User?.IsVidal == false && parameter.IsVidal) {
                Dialog.Warning("Benutzer löschen", "Mitarbeiter dürfen keine Ärzte löschen.");
                return;
            }

            if (parameter.Id == Singletons.Session.Current.User?.Id) {
                Dialog.Warning("Benutzer löschen", "Sie können Ihr eigenes Benutzerkonto nicht löschen.");
                return;
            }
            if (parameter.IsVidal) {
                // Counts Vidal users in the list as last loaded. A count of 1 means the target is
                // the only one, and it must stay.
                int vidalUsersCount = Users.Count(user => user.IsVidal);
                if (vidalUsersCount == 1) {
                    Dialog.Warning("Benutzer löschen", "Der Benutzer kann nicht gelöscht werden, da es keinen weiteren registrierten Arzt gibt.");
                    return;
                }
            }
            // For a Vidal user, each entry that SelectChecked(false) yields from its AssignedUsers
            // is checked. If any of them has no assigned user other than the one being deleted,
            // that entry would be left without a Vidal user, so the delete is blocked.
            if (parameter.IsVidal && parameter.AssignedUsers.SelectChecked(false).Any(u => u.AssignedUsers.Where(u2 => u2.Id != parameter.Id).None())) {
                Dialog.Warning("Benutzer löschen", "Der Benutzer kann nicht gelöscht werden, da ansonsten ein oder mehrere Mitarbeiter keinem Arzt mehr zugeordnet wären.");
                return;
            }
            // Reduces today to its month part, adds one month and subtracts a day. When the month
            // part is the 1st, this gives the last day of the current month; for example, the 14th
            // of a 30-day month becomes the 1st, then the 1st of the next month, then the 30th.
            DateTime cancellationDate = DateTime.Today.GetPart(DateTimePart.Month).AddMonths(1).SubtractDays(1);
            // Stays true unless the license-cancellation dialog below is declined. When it is
            // false, the generic delete confirmation at the end is skipped, so a declined
            // cancellation does not fall through to a plain delete.
            bool continueCancellingAfterPopupConfirmation = true;
            // A cancellation is already running for this license, so the user is deleted right
            // away. No confirmation and no further license update happen on this path.
            if (parameter.IsVidal && parameter.UiConfig?.License?.IsCancellationInProgress == true) {
                Singletons.Session.UserManagementClient.DeleteUser(parameter.Id);
                Users.Remove(parameter);
                Dialog.Information("Benutzer löschen", "Kündigung zum " + cancellationDate.ToStringInvariant("dd.MM.yyyy") + " erkannt. Benutzer wurde erfolgreich gelöscht.");
                return;
            }
            // A Vidal user with an active license needs a separate confirmation. On acceptance, a
            // cancellation mail is sent and the licenses are shortened before the user is deleted.
            if (parameter.IsVidal && parameter.UiConfig?.License?.IsActive == true) {
                if (continueCancellingAfterPopupConfirmation = ShowCancellationDialog()) {
                    // The module names listed in the mail come from the license in the current
                    // view state's UiConfig.
                    string[] licenseNames = VidalLicenseNames.GetLicenseName(Config.ViewState.CurrentUiConfig.License, true, false);
                    // The client name falls back from practice name, to group practice name, to
                    // first and last name, to an empty string. Each step is used only if the one
                    // before it is empty.
                    string body = CancelLicenseMailTemplate.GenerateMailTemplate(
                        clientName: !parameter.UiConfig.License.PracticeName.IsNullOrEmpty() ? parameter.UiConfig.License.PracticeName : (!parameter.UiConfig.License.GroupPracticeName.IsNullOrEmpty() ? parameter.UiConfig.License.GroupPracticeName : (!parameter.UiConfig.License.LastName.IsNullOrEmpty() ? string.Concat(parameter.UiConfig.License.FirstName, " ", parameter.UiConfig.License.LastName) : string.Empty)),
                        street: parameter.UiConfig.License.Street,
                        zipCode: parameter.UiConfig.License.ZipCode,
                        city: parameter.UiConfig.License.City,
                        email: parameter.UiConfig.License.Email,
                        invoiceEmail: parameter.UiConfig.License.BillingEmail,
                        phone: parameter.UiConfig.License.Phone,
                        terminationDate: cancellationDate,
                        vidalId: parameter.VidalGuid,
                        modules: string.Join(", ", licenseNames)
                    );
                    // Nothing is changed on the license server or in user management unless the
                    // mail is reported as sent. A false result only shows the error message and
                    // returns.
                    if (OrderServerClient.MailTemplate("data4doc: Kündigung", body)) {
                        VidalLicense[] licenses = Singletons.Session.VidalClient.GetUserLicenses(parameter.VidalGuid);
                        // The licenses must exist once the mail has gone out. An empty or null
                        // result stops the process with an exception before the user is touched.
                        if (licenses == null || !licenses.Any()) {
                            throw new ArgumentException("License information not found.");
                        }
                        foreach (var license in licenses) {
                            // Only licenses that run past the cancellation date are shortened and
                            // written back. Licenses that already end on or before it are left
                            // unchanged.
                            if (license.ExpiryDate > cancellationDate) {
                                license.ExpiryDate = cancellationDate;
                                Singletons.Session.VidalClient.UpdateUserLicense(parameter.VidalGuid, license);
                            }
                        }
                        // Rebuilds the user's UiConfig with each module expiry taken from the
                        // fetched license whose product matches, ignoring case. When no license
                        // matches, the previous value from the user's license is kept.
                        parameter.UiConfig = new UiConfig(parameter.UiConfig) {
                            License = new UserLicense(parameter.UiConfig.License) {
                                ModuleBaseExpiry = licenses?.FirstOrDefault(license => license.Product.Equals("data4doc_base", StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? parameter.UiConfig.License.ModuleBaseExpiry,
                                ModuleAdditionalDoctorExpiry = licenses?.FirstOrDefault(license => license.Product.Equals("data4doc_additionaldoctor", StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? parameter.UiConfig.License.ModuleAdditionalDoctorExpiry,
                                ModuleDentistExpiry = licenses?.FirstOrDefault(license => license.Product.Equals("data4doc_dentist", StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? parameter.UiConfig.License.ModuleDentistExpiry,
                                ModuleDentistGroupExpiry = licenses?.FirstOrDefault(license => license.Product.Equals("data4doc_dentistgroup", StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? parameter.UiConfig.License.ModuleDentistGroupExpiry,
                                ModuleAdFreeExpiry = licenses?.FirstOrDefault(license => license.Product.Equals("data4doc_adfree", StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? parameter.UiConfig.License.ModuleAdFreeExpiry,
                                ModuleHzvExpiry = licenses?.FirstOrDefault(license => license.Product.Equals("data4doc_hzv", StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? parameter.UiConfig.License.ModuleHzvExpiry
                            }
                        };
                        parameter.UiConfig.License = new UserLicense(parameter.UiConfig.License);
                        // Persists the new license expiries on the user record first, and only
                        // then deletes the user. Local removal and the success message follow.
                        Singletons.Session.UserManagementClient.UpdateUser(parameter, false, true, false, false, false);
                        Singletons.Session.UserManagementClient.DeleteUser(parameter.Id);
                        Users.Remove(parameter);
                        Dialog.Information("Benutzer löschen", "Benutzer wurde erfolgreich gelöscht und Lizenz wird zum " + cancellationDate.ToStringInvariant("dd.MM.yyyy") + " gekündigt.");
                    }
                    else {
                        Dialog.Information("Benutzer löschen", "Bei der Kündigung ist ein Fehler aufgetreten.");
                    }
                    return;
                }
            }
            // This path handles non-Vidal users and Vidal users with neither an active license nor
            // a running cancellation. It deletes only after the user confirms.
            if (continueCancellingAfterPopupConfirmation && Dialog.Confirmation("Benutzer löschen", "Wollen Sie '" + parameter.DisplayName + "' wirklich löschen?", "Löschen", "Abbrechen", true)) {
                Singletons.Session.UserManagementClient.DeleteUser(parameter.Id);
                Users.Remove(parameter);
            }

            // A local function that captures parameter and cancellationDate, so the warning names
            // the same end date that the cancellation uses.
            bool ShowCancellationDialog()
                => Dialog.Confirmation("Benutzer löschen", 
                "Wollen Sie '" + parameter.DisplayName + "' wirklich löschen? Der Benutzer besitzt noch eine gültige Lizenz!\r\nWenn Sie fortfahren, wird der Benutzer gelöscht und die Lizenz zum " + cancellationDate.ToStringInvariant("dd.MM.yyyy") + " gekündigt!",
                "Löschen", "Abbrechen", true);
        }

        private void ChangeUserPasswordCommand_Execute(GalsavanUser parameter) {
            // Vidal users change their password through the Vidal service. Other users get a new
            // password stored in user management only.
            if (parameter.IsVidal) {
                // The dialog passes the entered current and new passwords to this callback.
                // Returning false reports wrong credentials. Returning true means success. A
                // thrown exception marks every other failure.
                Dialog.ChangePassword(parameter.DisplayName, (currentPassword, newPassword) => {
                    // Logs in with the current password first, which proves it is correct and
                    // supplies the Vidal user object that ChangePassword needs.
                    VidalLogin vidalLogin = Singletons.Session.VidalClient.Login(parameter.Email, currentPassword);
                    switch (vidalLogin.Result) {
                        case VidalLoginResult.Success:
                            bool successfullChange = Singletons.Session.VidalClient.ChangePassword(vidalLogin.User, newPassword);
                            if (successfullChange) {
                                // The session keeps the encrypted Vidal password and its timestamp
                                // only for the logged-in user. When the changed user is someone
                                // else, nothing local is updated.
                                bool needsUpdatePasswordInGalsavan = parameter.Id == Singletons.Session.Current.User?.Id;
                                if (needsUpdatePasswordInGalsavan) {
                                    Singletons.Session.Current.User.VidalPassword = PasswordEncryption.Encrypt(newPassword);
                                    Singletons.Session.Current.User.VidalLoginTimeStamp = DateTime.Now;
                                    Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, false, false, false, false);
                                    // Called after the user record is saved, so the session's
                                    // Vidal data uses the new password from now on.
                                    Singletons.Session.Current.UpdateVidalData(vidalLogin.User.Id, newPassword);
                                }
                                return true;
                            } else {
                                throw new Exception();
                            }
                        case VidalLoginResult.WrongCredentials:
                            return false;
                        case VidalLoginResult.ConnectionError:
                            throw new Exception();
                        default:
                            throw new InvalidEnumArgumentException();
                    }
                });
            } else {
                // A null result means the dialog was cancelled, and nothing is saved then.
                // Otherwise the password is stored encrypted on the user record.
                string newPassword = Dialog.CreatePassword(parameter.DisplayName);
                if (newPassword != null) {
                    parameter.Password = PasswordEncryption.Encrypt(newPassword);
                    Singletons.Session.UserManagementClient.UpdateUser(parameter, false, false, false, false, false);
                }
            }
        }

        #region Roles

        private void RefreshRolesCommand_Execute() {
            // Loads roles in the background with a busy indicator on the role list, then refills
            // Roles in place.
            Async.Create(Singletons.Session.UserManagementClient.GetRoles).BusyIndicator(View.lstRoles).Run((GalsavanRoleCollection roles) => {
                Roles.Clear();
                Roles.AddRange(roles);
            });
        }

        private void CreateRoleCommand_Execute() {
            PopupRole.Create().HandleSaved(RefreshRolesCommand).Show();
        }

        private void EditRoleCommand_Execute(GalsavanRole parameter) {
            PopupRole.Edit(parameter.Id).HandleSaved(RefreshRolesCommand).Show();
        }

        private void CloneRoleCommand_Execute(GalsavanRole parameter) {
            PopupRole.Clone(parameter.Id).HandleSaved(RefreshRolesCommand).Show();
        }

        private void DeleteRoleCommand_Execute(GalsavanRole parameter) {
            // Asks the server for the role's current user count instead of trusting the list
            // entry, which may be stale. A group still assigned to users cannot be deleted.
            if (Singletons.Session.UserManagementClient.GetRole(parameter.Id).UserCount > 0) {
                Dialog.Warning("Gruppe löschen", "Die Gruppe kann nicht gelöscht werden, da sie Benutzern zugeordnet ist.");
                return;
            }

            if (Dialog.Confirmation("Gruppe löschen", "Wollen Sie " + parameter.Name + " löschen?", "Löschen", "Abbrechen", true)) {
                // On success, the role is removed locally and the current session is refreshed. On
                // failure, an error is shown and the role list is reloaded from the server, so it
                // reflects the real state.
                if (Singletons.Session.UserManagementClient.DeleteRole(parameter.Id)) {
                    Roles.Remove(parameter);
                    Singletons.Session.Current.Refresh();
                } else {
                    Dialog.Error("Die Gruppe konnte nicht gelöscht werden.");
                    RefreshRolesCommand.Execute();
                }
            }
        }

        #endregion
        #region BusinessUnits

        private void RefreshBusinessUnitsCommand_Execute() {
            // Loads business units in the background and refills BusinessUnits in place.
            Async.Create(Singletons.Session.UserManagementClient.GetBusinessUnits).BusyIndicator(View.lstBusinessUnits).Run((GalsavanBusinessUnitCollection businessUnits) => {
                BusinessUnits.Clear();
                BusinessUnits.AddRange(businessUnits);
            });
        }

        private void CreateBusinessUnitCommand_Execute() {
            // Passes the selected unit's id as the starting point for the new unit, or null when
            // nothing is selected.
            PopupBusinessUnit.Create(SelectedBusinessUnit?.Id).HandleSaved(RefreshBusinessUnitsCommand).Show();
        }

        private void EditBusinessUnitCommand_Execute(GalsavanBusinessUnit parameter) {
            PopupBusinessUnit.Edit(parameter.Id).HandleSaved(RefreshBusinessUnitsCommand).Show();
        }

        private void ExportBusinessUnitHouseListCommand_Execute(GalsavanBusinessUnit parameter) {
            // Fetches the unit's house list. A null list or a list with no entries only shows a
            // message, and no file dialog opens.
            Async.Create(() => Singletons.Session.DataServiceClient.GetHouseListEntries(parameter.Id)).BusyIndicator(View.lstBusinessUnits).Run((GalsavanHouseList houseList) => {
                if (houseList == null || houseList.Entries.None()) {
                    Dialog.Information("Hausliste exportieren", "Die Hausliste von '" + parameter.Name + "' ist leer.");
                    return;
                }

                // Suggests a file name made from the unit name with every character that is
                // invalid in a file name dropped. For example, "A/B" becomes "AB Hausliste.txt".
                // The file gets one PZN per line, and a cancelled dialog writes nothing.
                string filePath = FileDialogs.Save(parameter.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? "" : c.ToString()).AsString() + " Hausliste.txt");
                if (filePath != null)
                    File.WriteAllLines(filePath, houseList.Entries.Select(entry => entry.Pzn));
            });
        }

        private void ImportBusinessUnitHouseListCommand_Execute(GalsavanBusinessUnit parameter) {
            string filePath = FileDialogs.Open();
            if (filePath != null) {
                // 204800 bytes is 200 × 1024, which matches the 200 KB limit in the message. The
                // size is checked before the file is read.
                if (new FileInfo(filePath).Length > 204800) {
                    Dialog.Warning("Hausliste importieren", "Die ausgewählte Datei darf nicht größer als 200 KB sein.");
                    return;
                }

                // Blank lines are dropped and the rest trimmed. A line such as "12345678;Name" is
                // cut to its first eight characters when those pass the PZN check and the ninth is
                // ';'. Lines shorter than eight are left-padded with zeros, so "1234567" becomes
                // "01234567". Duplicates are removed last.
                string[] pzns = File.ReadAllLines(filePath)
                    .Where(line => !line.IsNullOrWhiteSpace())
                    .Select(line => line.Trim())
                    .Select(line => (line.Length >= 9 && DataValidation.Pzn(line.Left(8)) && line[8] == ';') ? line.Left(8) : line)
                    .Select(line => (line.Length < 8) ? line.PadLeft(8, '0') : line)
                    .Distinct().ToArray();
                // Validation runs after padding and trimming, so only the normalized values are
                // checked.
                string[] invalidPzns = pzns.Where(pzn => !DataValidation.Pzn(pzn)).ToArray();

                // An empty result covers files that contain only blank lines as well as empty
                // files.
                if (pzns.None()) {
                    Dialog.Information("Hausliste importieren", "Die ausgewählte Datei ist leer.");
                }
                else if (invalidPzns.Any()) {
                    // Shows at most three invalid entries, each shortened by TrimText to 15, and
                    // then a count of the rest. With five invalid entries, three are listed,
                    // followed by "und 2 weitere". Nothing is imported while any entry is invalid.
                    Dialog.Warning("Hausliste importieren", "Die ausgewählte Datei enthält ungültige Einträge:" + Environment.NewLine + invalidPzns.Take(3).Select(pzn => "'" + Wording.TrimText(pzn, 15) + "'").AsString(", ") + (invalidPzns.Length > 3 ? " und " + (invalidPzns.Length - 3) + " weitere." : null) + Environment.NewLine + Environment.NewLine + "Die Datei muss eine Liste von PZN's enthalten (eine PZN pro Zeile).");
                } else {
                    // The existing list is loaded first, so the user can choose between replacing
                    // and merging, and so the import count can be worked out afterwards.
                    Async.Create(() => Singletons.Session.DataServiceClient.GetHouseListEntries(parameter.Id)).BusyIndicator(View).Run((GalsavanHouseList houseList) => {
                        bool clear = false;
                        // The clear prompt appears only when the list already has entries.
                        // Otherwise clear stays false and the new PZNs are simply added.
                        if (houseList?.Entries.Any() == true)
                            clear = Dialog.Confirmation("Hausliste importieren", "Die Hausliste von '" + parameter.Name + "' enthält " + houseList.Entries.Count + " Packungen. Sollen diese gelöscht werden?", "Löschen", "Behalten", true);

                        Async.Create(() => {
                            // The delete runs before the add inside the same background task, so a
                            // replace never removes the newly added PZNs.
                            if (clear) Singletons.Session.DataServiceClient.DeleteHouseList(parameter.Id);
                            Singletons.Session.DataServiceClient.AddHouseListPzns(parameter.Id, pzns);
                        }).BusyIndicator(View.lstBusinessUnits).Run(() => {
                            // After a clear, every imported PZN counts as new. Otherwise, only
                            // those not already present count. For example, 10 PZNs with 4 already
                            // present give 6 imported and 4 reported as already there.
                            int count = clear ? pzns.Length : pzns.Except(houseList?.Entries.Select(entry => entry.Pzn) ?? new string[0]).Count();
                            if (count == 0) {
                                Dialog.Information("Hausliste importieren", "Die importierten Packungen sind bereits in der Hausliste vorhanden.");
                            } else {
                                Dialog.Information("Hausliste importieren", count + " Packungen wurden importiert" + (count < pzns.Length ? ", " + (pzns.Length - count) + " waren bereits vorhanden." : "."));
                            }
                        });
                    });
                }
            }
        }

        private void BusinessUnitHouseListChangeLogCommand_Execute(GalsavanBusinessUnit parameter) {
            // Loads the unit's house-list change logs in the background and shows them as an HTML
            // page.
            Async.Create(() => Singletons.Session.DataServiceClient.GetHouselistChangeLog(parameter.Id)).BusyIndicator(View.lstBusinessUnits).Run((GalsavanHouseListChangeLogCollection changeLogs) => {
                // Logs without entries do not count. If none has any entries, only an information
                // message is shown.
                if (!changeLogs.Any(changeLog => changeLog.Entries.Any())) {
                    Dialog.Information("Hauslisten-Änderungen", "Es sind keine Hauslisten-Änderungen zu der Hausliste dieser Organisation vorhanden.");
                    return;
                }

                // Build tables from log entries
                var bodyBuilder = new StringBuilder();
                // Each log with entries becomes a heading with its date and a table with one row
                // per change. The values are inserted as they are.
                foreach (GalsavanHouseListChangeLog changeLog in changeLogs.Where(changeLog => changeLog.Entries.Any())) {
                    bodyBuilder
                        .AppendLine("<h1>Hauslisten-Änderungen zum " + changeLog.Date.ToStringInvariant("dd.MM.yyyy") + "</h1>")
                        .AppendLine("<table>")
                            .AppendLine("<tr>")
                                .AppendLine("<th>PZN</th>")
                                .AppendLine("<th>Bezeichnung</th>")
                                .AppendLine("<th>Änderung</th>")
                                .AppendLine("<th>Alter Wert</th>")
                                .AppendLine("<th>Neuer Wert</th>")
                            .AppendLine("</tr>");
                    foreach (GalsavanHouseListChangeLogEntry entry in changeLog.Entries) {
                        bodyBuilder
                            .AppendLine("<tr>")
                                .AppendLine("<td>" + entry.Pzn + "</td>")
                                .AppendLine("<td>" + entry.Name + "</td>")
                                .AppendLine("<td>" + entry.ChangedProperty + "</td>")
                                .AppendLine("<td>" + entry.OldValue + "</td>")
                                .AppendLine("<td>" + entry.NewValue + "</td>")
                            .AppendLine("</tr>");
                    }
                    bodyBuilder.AppendLine("</table>");
                }

                // Fills the page template. {HEADERCOLOR} gets the main color as an HTML color
                // string, and {BODY} gets the tables.
                string htmlContent = Properties.TextResources.HouseListChangeLog
                    .Replace("{HEADERCOLOR}", GalsavanColors.MainColorD2.ToHtmlString())
                    .Replace("{BODY}", bodyBuilder.ToString());

                PopupContentViewer.CreateHtml("Hauslisten-Änderungen", htmlContent).Show();
            });
        }

        private void CloneBusinessUnitCommand_Execute(GalsavanBusinessUnit parameter) {
            // A unit without a parent is the main organization, and it can be neither copied nor
            // deleted.
            if (parameter.ParentBusinessUnit == null) {
                Dialog.Warning("Organisation kopieren", "Die Hauptorganisation kann nicht kopiert werden.");
                return;
            }

            PopupBusinessUnit.Clone(parameter.Id).HandleSaved(RefreshBusinessUnitsCommand).Show();
        }

        private void DeleteBusinessUnitCommand_Execute(GalsavanBusinessUnit parameter) {
            if (parameter.ParentBusinessUnit == null) {
                Dialog.Warning("Organisation löschen", "Die Hauptorganisation kann nicht gelöscht werden.");
                return;
            }

            // Rechecks the server's total user count for the unit before confirming. Any assigned
            // user blocks the delete.
            if (Singletons.Session.UserManagementClient.GetBusinessUnit(parameter.Id).TotalUserCount > 0) {
                Dialog.Warning("Organisation löschen", "Die Organisation kann nicht gelöscht werden, da sie Benutzern zugeordnet ist.");
                return;
            }

            if (Dialog.Confirmation("Organisation löschen", "Wollen Sie " + parameter.Name + " löschen?", "Löschen", "Abbrechen", true)) {
                if (Singletons.Session.UserManagementClient.DeleteBusinessUnit(parameter.Id)) {
                    // After the server delete, the unit is removed from its parent's child
                    // collection, since units form a tree under the main one. Its house list is
                    // then deleted by id. On failure, the tree is reloaded from the server
                    // instead.
                    parameter.ParentBusinessUnit.BusinessUnits.Remove(parameter);
                    Singletons.Session.DataServiceClient.DeleteHouseList(parameter.Id);
                } else {
                    Dialog.Error("Die Organisation konnte nicht gelöscht werden.");
                    RefreshBusinessUnitsCommand.Execute();
                }
            }
        }

        #endregion
        #endregion
    }
}
