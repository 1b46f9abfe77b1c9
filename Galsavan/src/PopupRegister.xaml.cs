/*
 * Registration popup that signs a user in against the Vidal service and, when no local account has
 * that email yet, creates one. OnSave fetches the Vidal login result and the local user list
 * together, then on success may create the local user, logs into local user management and the
 * session, stores the last login and closes. The password lives only in the password box, so
 * SwitchModeCommand copies it into the view model's PreviousPassword before handing that view
 * model to PopupRegisterVidal, and the view-model constructor reads it back. Both programmatic
 * closes set BypassCloseLock first, so the view model's close lock does not cancel them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ObnoNix;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal.Results;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Entities;

namespace Galsavan
{
    public partial class PopupRegister : EditPopupBase
    {
        #region Properties

        /// <summary>
        /// Runs SwitchModeCommand_Execute, which replaces this popup with PopupRegisterVidal while
        /// keeping the same view model instance.
        /// </summary>
        public Command SwitchModeCommand { get => RegisterCommand(() => SwitchModeCommand, () => new Command(SwitchModeCommand_Execute)); }

        private PopupRegisterViewModel _ViewModel;
        public PopupRegisterViewModel ViewModel { get => _ViewModel; set => Set(ref _ViewModel, value); }
        /// <summary>
        /// Reads and writes the password box directly, so the typed password reaches the view model
        /// only when it is copied into PreviousPassword on a mode switch.
        /// </summary>
        public string Password { get => txtPassword.Password; set => txtPassword.Password = value; }

        #endregion

        #region Construction and Destruction

        public PopupRegister()
        {
            // Created before InitializeComponent so a view model is in place while the XAML loads;
            // the constructor taking a view model then replaces this one.
            ViewModel = new PopupRegisterViewModel();

            InitializeComponent();
        }

        public PopupRegister(PopupRegisterViewModel viewModel) : this()
        {
            ViewModel = viewModel;
            // The password box starts empty, so the password typed in the other mode is restored
            // from the shared view model.
            Password = viewModel.PreviousPassword;
        }

        #endregion

        #region Events

        private void PopupRegister_Closing(object sender, CancelEventArgs e)
        {
            // The view model may set e.Cancel here to keep the popup open.
            ViewModel.OnClose(e);
        }

        private void PopupRegister_Closed(object sender, EventArgs e)
        {
            ViewModel.OnClosed();
        }

        private void SwitchModeCommand_Execute()
        {
            // Without this flag OnClose cancels the close on an empty database more than 15 days
            // after installation.
            ViewModel.BypassCloseLock = true;

            Close();

            // The value travels to the next popup only through the shared view model, which that
            // popup's constructor can read back into its password box.
            ViewModel.PreviousPassword = Password;

            new PopupRegisterVidal(ViewModel).Show();
        }

        private void PopupRegister_Validate(object sender, ValidationEventArgs e)
        {
            // Each case stops at its first failing check, so at most one message is set; an
            // unknown key throws ArgumentException.
            switch (e.Key)
            {
                case "Email":

                    if (!DataValidation.Mandatory(ViewModel.User.Email))
                    { e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld"; return; }

                    if (!DataValidation.EmailAddress(ViewModel.User.Email))
                    { e.ErrorMessage = "E-Mail-Adresse ist ungültig"; return; }

                    if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.User.Email))
                    { e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse."; return; }

                    break;

                case "Password":

                    if (!DataValidation.Mandatory(Password))
                    { e.ErrorMessage = "Bitte geben Sie das aktuelle Passwort ein"; return; }

                    break;

                default: throw new ArgumentException("Validation key '" + e.Key + "' not found.");
            }
        }

        #endregion

        #region Methods

        protected override void OnValidate()
        {
            // Focus passes through the email box and ends on the save button.
            txtEmail.Focus();
            btnSave.Focus();
        }

        protected override void OnSave()
        {
            // Captured once so the deferred work below uses the password typed at save time and
            // does not read the password box itself.
            var password = Password;

            // The Vidal login and the full local user list are requested in one unit of work
            // behind a busy indicator, and the Run callback receives both results as Login and
            // AllUsers.
            Async.Create(() => new
            {
                Login = Singletons.Session.VidalClient.Login(ViewModel.User.Email, password),
                AllUsers = Singletons.Session.UserManagementClient.GetUsers(),
            })
            .BusyIndicator(this)
            .Run(result =>
            {
                #region Evaluate login result

                switch (result.Login.Result)
                {
                    case VidalLoginResult.Success:

                        // Active and registration-complete checks come before any local change, so
                        // an inactive or unconfirmed account leaves local data untouched.
                        if (!result.Login.User.IsActive)
                        {
                            Dialog.Warning("Anmeldung", "Ihre Registrierung ist inaktiv.");
                            return;
                        }

                        if (!result.Login.User.IsRegistrationComplete)
                        {
                            Dialog.Warning("Anmeldung", "Ihre Registrierung ist noch nicht freigeschaltet. Bitte benutzen Sie dafür den Bestätigungslink in der E-Mail.");
                            return;
                        }

                        // Does user already exist?
                        if (result.AllUsers.None(u => string.Equals(u.Email, ViewModel.User.Email, SpecialStringComparisons.EmailAddressComparison)))
                        {
                            // Create new user
                            ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Info, ValbeRia.Logging.LogEntrySource.ZalvoVel, ValbeRia.Logging.LogEntryType.Debug, "Registering user.");

                            // The password is stored encrypted, and the local account is linked to
                            // the Vidal account through VidalUserId and flagged with IsVidal.
                            var user = new GalsavanUser
                            {
                                IsVidal = true,
                                Lanr1 = result.Login.User.Lanr,
                                VidalUserId = result.Login.User.Id,
                                VidalPassword = ValbeRia.IO.PasswordEncryption.Encrypt(password),
                                VidalLoginTimeStamp = DateTime.Now,
                            };

                            // CopyTo runs after the initializer, so any field it also sets ends
                            // with the copied value.
                            result.Login.User.CopyTo(user);
                            user.Wellform();

                            var surfix = 0;
                            // Builds a user name from the letters and digits before "@" and
                            // appends a counter until it is unique; for "a.b@x" the tries are
                            // "ab", then "ab1", "ab2" and so on, because the first pass has surfix
                            // 0 and adds nothing. A non-null copied name that is not taken is
                            // kept.
                            while (user.UserName == null || result.AllUsers.Any(u => u.UserName.Equals(user.UserName, SpecialStringComparisons.EmailAddressComparison)))
                            {
                                user.UserName = user.Email.SubstringUntil("@").Where(c => c.IsLetterOrDigit()).AsString() + (surfix == 0 ? null : surfix.ToString());
                                surfix++;
                            }

                            // Every role marked as default is given to the new user.
                            Singletons.Session.UserManagementClient
                                .GetRoles()
                                .Where(r => r.IsDefault)
                                .ForEach(r => user.Roles.Add(r));

                            // Attaches the root business unit, the first one without a parent;
                            // First throws if there is none.
                            user.BusinessUnits.Add(Singletons.Session.UserManagementClient
                                .GetBusinessUnits()
                                .First(businessUnit => businessUnit.ParentBusinessUnit == null));

                            Singletons.Session.UserManagementClient.CreateUser(user);

                            // This prevents a setup dialog on first login.
                            Singletons.Session.Current.IsDatabaseEmpty = false;
                        }

                        // A second login against local user management, using the same email and
                        // password as the Vidal login; a null User means it failed.
                        var login = Singletons.Session.UserManagementClient.Login(
                            Singletons.Session.VidalClient,
                            Singletons.Session.DataServiceClient,
                            ViewModel.User.Email,
                            password,
                            Singletons.Session.Current.SetMedicAvailibility);
                        if (login.User == null)
                        {
                            Dialog.Error("Bei der Anmeldung ist ein Fehler aufgetreten.");
                            return;
                        }

                        // The session logs in as the local user of this account.
                        Singletons.Session.Current.Login(
                            login.User,
                            result.Login.User.Id.ToString(),
                            password);

                        // Email and password are remembered as the last login.
                        Config.App.SetLastLogin(ViewModel.User.Email, password);

                        ViewModel.BypassCloseLock = true;

                        Close();
                        break;

                    // This result is shown to the user as invalid user name or password.
                    case VidalLoginResult.EmailIsInvalid: Dialog.Warning("Anmeldung", "Benutzername oder Passwort ist ungültig."); break;

                    case VidalLoginResult.Failure: Dialog.Error("Bei der Anmeldung ist ein Fehler aufgetreten."); break;

                    // Any other result value throws, so a new enum member must get its own case.
                    default: throw new InvalidEnumArgumentException();
                }

                #endregion
            });
        }

        #endregion
    }
}
