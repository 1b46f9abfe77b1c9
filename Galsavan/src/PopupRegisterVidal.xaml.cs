/*
 * A registration popup that collects a new user's details, validates each field by key and, on
 * save, registers the user with the Vidal service and then creates a matching local account
 * through the user-management client. The view model holds the entered data and is shared with
 * PopupRegister, which SwitchModeCommand opens in place of this popup, carrying the password over
 * through PreviousPassword. Saving runs on a background task: it checks that the e-mail is free,
 * creates the Vidal user and, only if that succeeds, derives a unique user name, adds default
 * roles and the root business unit, and creates the local user.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal.Entities;
using GalsavanData.Vidal.Results;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class PopupRegisterVidal
    {
        /// <summary>
        /// Backing field for ViewModel; it is written only through the ViewModel setter.
        /// </summary>
        private PopupRegisterViewModel _ViewModel;

        /// <summary>
        /// Closes this popup and reopens the same view model in PopupRegister.
        /// </summary>
        public Command SwitchModeCommand
        {
            get { return RegisterCommand(() => SwitchModeCommand, () => new Command(SwitchModeCommand_Execute)); }
        }

        public PopupRegisterViewModel ViewModel
        {
            get { return _ViewModel; }
            set { Set(ref _ViewModel, value, nameof(ViewModel)); }
        }

        /// <summary>
        /// Reads and writes the password box directly; the view model does not hold the password,
        /// except PreviousPassword while switching popups.
        /// </summary>
        public string Password
        {
            get { return txtPassword.Password; }
            set { txtPassword.Password = value; }
        }

        public string PasswordRepeat
        {
            get { return txtPasswordRepeat.Password; }
            set { txtPasswordRepeat.Password = value; }
        }

        /// <summary>
        /// The view model is assigned before InitializeComponent so that it already exists when the
        /// XAML content is built.
        /// </summary>
        public PopupRegisterVidal()
        {
            ViewModel = new PopupRegisterViewModel();

            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor, whose fresh view model is then replaced by the
        /// given one. The password box is refilled from PreviousPassword because the password is
        /// not stored in the user object.
        /// </summary>
        public PopupRegisterVidal(PopupRegisterViewModel viewModel) : this()
        {
            ViewModel = viewModel;

            Password = ViewModel.PreviousPassword;
        }

        /// <summary>
        /// Passes the cancelable closing event to the view model, which can veto the close unless
        /// BypassCloseLock is set.
        /// </summary>
        private void PopupRegisterVidal_Closing(object sender, CancelEventArgs e)
        {
            ViewModel.OnClose(e);
        }

        private void PopupRegisterVidal_Closed(object sender, EventArgs e)
        {
            ViewModel.OnClosed();
        }

        /// <summary>
        /// BypassCloseLock must be set before Close so that the Closing handler lets the popup
        /// close. The password is copied after closing, while the control still holds it, and the
        /// same view model is handed to PopupRegister so entered data survives the switch.
        /// </summary>
        private void SwitchModeCommand_Execute()
        {
            ViewModel.BypassCloseLock = true;
            
            Close(true);

            ViewModel.PreviousPassword = Password;

            new PopupRegister(ViewModel).Show();
        }

        #region Validation

        /// <summary>
        /// Each key runs its checks in order; the first failing check sets the message and returns,
        /// so only one error is shown per field. An unknown key throws, so every validator key in
        /// the XAML must have a case here.
        /// </summary>
        private void PopupRegisterVidal_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "Email":
                    if (!DataValidation.Mandatory(ViewModel.User.Email)) { e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld"; return; }
                    if (!DataValidation.EmailAddress(ViewModel.User.Email)) { e.ErrorMessage = "E-Mail-Adresse ist ungültig"; return; }
                    if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.User.Email)) { e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse."; return; }
                    break;
                case "Password":
                    if (!DataValidation.Mandatory(Password)) { e.ErrorMessage = "Bitte geben Sie ein Passwort ein"; return; }
                    if (!DataValidation.Password(Password)) { e.ErrorMessage = "Passwort muss zwischen 6-20 Zeichen lang sein und Groß-, Kleinbuchstaben, Zahlen sowie Sonderzeichen enthalten"; return; }
                    break;
                case "PasswordRepeat":
                    if (Password != PasswordRepeat) { e.ErrorMessage = "Passwortwiederholung stimmt nicht überein"; return; }
                    break;
                case "Salutation":
                    if (!DataValidation.Mandatory(ViewModel.User.Salutation)) { e.ErrorMessage = "Anrede ist ein Pflichtfeld"; return; }
                    break;
                case "FirstName":
                    if (!DataValidation.Mandatory(ViewModel.User.FirstName)) { e.ErrorMessage = "Vorname ist ein Pflichtfeld"; return; }
                    break;
                case "LastName":
                    if (!DataValidation.Mandatory(ViewModel.User.LastName)) { e.ErrorMessage = "Nachname ist ein Pflichtfeld"; return; }
                    break;
                case "Phone":
                    if (!DataValidation.PhoneNumber(ViewModel.User.Phone)) { e.ErrorMessage = "Telefonnummer ist ungültig"; return; }
                    break;
                // The City key validates the zip code, not the city name.
                case "City":
                    if (!DataValidation.ZipCode(ViewModel.User.ZipCode)) { e.ErrorMessage = "Postleitzahl ist ungültig"; return; }
                    break;
                case "Profession":
                    if (!DataValidation.Mandatory(ViewModel.Profession)) { e.ErrorMessage = "Beruf ist ein Pflichtfeld"; return; }
                    break;
                case "Discipline":
                    // A discipline is required only when the chosen profession offers disciplines;
                    // with no profession or an empty list, the field passes.
                    if (ViewModel.Profession?.Disciplines.Any() == true && !DataValidation.Mandatory(ViewModel.Discipline)) { e.ErrorMessage = "Fachgebiet ist ein Pflichtfeld"; return; }
                    break;
                case "Tos":
                    // Tos sets the message in both cases, clearing it to null once the terms are
                    // accepted.
                    e.ErrorMessage = ViewModel.TosAccepted ? null : "Bitte akzeptieren Sie die Allgemeinen Geschäftsbedingungen";
                    return;
                case "Lanr1":
                    if (!DataValidation.Mandatory(ViewModel.User.Lanr1)) { e.ErrorMessage = "LANR ist ein Pflichtfeld"; return; }
                    if (!DataValidation.Lanr(ViewModel.User.Lanr1)) { e.ErrorMessage = "LANR ist ungültig"; return; }
                    break;
                case "Lanr2":
                    // Lanr2 to Lanr5 are optional, unlike Lanr1, but must be well-formed and must
                    // not repeat an earlier entry. Each one is compared only with the entries
                    // before it: Lanr4 is checked against the first three of Lanrs.
                    if (!DataValidation.Lanr(ViewModel.User.Lanr2)) { e.ErrorMessage = "LANR ist ungültig"; return; }
                    if (!DataValidation.NoDuplicate(ViewModel.User.Lanr2, ViewModel.User.Lanrs.Take(1), true, true)) { e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden"; return; }
                    break;
                case "Lanr3":
                    if (!DataValidation.Lanr(ViewModel.User.Lanr3)) { e.ErrorMessage = "LANR ist ungültig"; return; }
                    if (!DataValidation.NoDuplicate(ViewModel.User.Lanr3, ViewModel.User.Lanrs.Take(2), true, true)) { e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden"; return; }
                    break;
                case "Lanr4":
                    if (!DataValidation.Lanr(ViewModel.User.Lanr4)) { e.ErrorMessage = "LANR ist ungültig"; return; }
                    if (!DataValidation.NoDuplicate(ViewModel.User.Lanr4, ViewModel.User.Lanrs.Take(3), true, true)) { e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden"; return; }
                    break;
                case "Lanr5":
                    if (!DataValidation.Lanr(ViewModel.User.Lanr5)) { e.ErrorMessage = "LANR ist ungültig"; return; }
                    if (!DataValidation.NoDuplicate(ViewModel.User.Lanr5, ViewModel.User.Lanrs.Take(4), true, true)) { e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden"; return; }
                    break;
                default:
                    throw new ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }

        #endregion Validation

        #region EditPopupBase

        /// <summary>
        /// Moving focus to the e-mail box and then to the save button makes whichever field was
        /// being edited lose focus, so bindings that update on lost focus push their values before
        /// validation.
        /// </summary>
        protected override void OnValidate()
        {
            txtEmail.Focus();
            btnSave.Focus();

            // Convert validated or all input fields to wellform (e.g. for phone numbers) to avoid wellformation in background
            ViewModel.User.Wellform();
        }

        /// <summary>
        /// The Vidal user and the password are captured on the UI thread before the background task
        /// starts, because the password box cannot be read from another thread.
        /// </summary>
        protected override void OnSave()
        {
            var user = VidalUser.FromUser(ViewModel.User, 0);
            user.SalutationId = DataLookup.GetSalutation(ViewModel.User.Salutation)?.Id;
            user.TitleId = DataLookup.GetTitle(ViewModel.User.Title)?.Id;
            user.ProfessionId = ViewModel.Profession?.Id;
            user.DisciplineId = ViewModel.Discipline?.Id;

            var password = Password;

            Async.Create(() =>
                {
                    var users = Singletons.Session.UserManagementClient.GetUsers();

                    // The e-mail is compared case-insensitively with existing local users before
                    // anything is sent to the Vidal service; a match ends the task with
                    // ErrorEmailUnavailable.
                    if (users.Any(u => string.Equals(u.Email, ViewModel.User.Email, SpecialStringComparisons.IgnoreCase))) return VidalCreateUserResult.ErrorEmailUnavailable;

                    Log.Write(LogEntrySeverity.Low, LogEntrySource.Application, LogEntryType.Informational, "Creating vidal user.");

                    // The local account is created only when this call reports Success; on Error
                    // nothing is added locally.
                    var result = Singletons.Session.VidalClient.CreateUser(user, password);

                    if (result.Result == VidalCreateUserResult.Success)
                    {
                        var counter = 0;
                        while (ViewModel.User.UserName == null || users.Any(u => u.UserName.Equals(ViewModel.User.UserName, SpecialStringComparisons.IgnoreCase)))
                        {
                            ViewModel.User.UserName = ViewModel.User.Email.SubstringUntil("@").Where(c => c.IsLetterOrDigit()).AsString() + (counter == 0 ? null : counter.ToString());
                            counter++;
                        }

                        ViewModel.User.ProfessionId = ViewModel.Profession?.Id;
                        ViewModel.User.DisciplineId = ViewModel.Discipline?.Id;

                        if (ViewModel.NewsletterGelbeListe)
                        {
                            // The newsletter is ordered with the Guid returned by the Vidal
                            // service, not with a local id.
                            Singletons.Session.GelbeListeClient.OrderNewsletter(result.User?.Guid, true);
                            Log.Write(LogEntrySeverity.Low, LogEntrySource.GelbeListe, LogEntryType.Informational, "Newsletter for Vidal-Guid: " + result.User?.Guid + " has been ordered.");
                        }

                        // default roles
                        Singletons.Session.UserManagementClient.GetRoles().Where(r => r.IsDefault).ForEach(r => ViewModel.User.Roles.Add(r));

                        // default business unit
                        ViewModel.User.BusinessUnits.Add(Singletons.Session.UserManagementClient.GetBusinessUnits().First(businessUnit => businessUnit.ParentBusinessUnit == null));

                        // The local user is created only after its roles, business unit,
                        // profession and discipline are filled in, so it is stored with all of
                        // them.
                        Singletons.Session.UserManagementClient.CreateUser(ViewModel.User);

                        // Used to enable the user menu for the DefaultUserManagement
                        Singletons.Session.Current.IsDatabaseEmpty = false;
                    }

                    // The result is passed to the Run callback below.
                    return result.Result;
                })
                .BusyIndicator(this)
                .Run(result =>
                {
                    // Only Success sets BypassCloseLock and closes the popup; on a taken e-mail or
                    // an error the popup stays open with the entered data. Any other result value
                    // throws.
                    switch (result)
                    {
                        case VidalCreateUserResult.Success:
                            Dialog.Information("Registrierung", "Vielen Dank für Ihre Registrierung! In Kürze erhalten Sie eine E-Mail zur Freischaltung.");
                            ViewModel.BypassCloseLock = true;
                            Close(true);
                            break;
                        case VidalCreateUserResult.ErrorEmailUnavailable:
                            Dialog.Warning("Registrierung", "Ein Benutzer mit der angegebenen E-Mail Adresse ist bereits registriert.");
                            break;
                        case VidalCreateUserResult.Error:
                            Dialog.Error("Bei der Registrierung ist ein Fehler aufgetreten.");
                            break;
                        default:
                            throw new InvalidEnumArgumentException();
                    }
                });
        }

        /// <summary>
        /// Yields the entered values in a fixed order, both password fields included; profession
        /// and discipline appear as their ids.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            yield return ViewModel.User.Email;
            yield return ViewModel.User.FirstName;
            yield return ViewModel.User.LastName;
            yield return ViewModel.User.Salutation;
            yield return ViewModel.User.Title;
            yield return ViewModel.User.Phone;
            yield return ViewModel.User.Street;
            yield return ViewModel.User.ZipCode;
            yield return ViewModel.User.City;
            yield return ViewModel.Profession?.Id;
            yield return ViewModel.Discipline?.Id;
            yield return ViewModel.User.Lanr1;
            yield return ViewModel.User.Lanr2;
            yield return ViewModel.User.Lanr3;
            yield return ViewModel.User.Lanr4;
            yield return ViewModel.User.Lanr5;
            yield return Password;
            yield return PasswordRepeat;
        }

        #endregion EditPopupBase

        #region Event Handlers

        /// <summary>
        /// Re-runs the terms validator whenever the checkbox changes, so its message appears or
        /// clears at once.
        /// </summary>
        private void cbGeneralTermsAndConditions_CheckedChanged(object sender, RoutedEventArgs e)
        {
            valTos.RaiseValidate();
        }

        #endregion Event Handlers
    }
}
