/*
 * Registers a new user from a popup form that collects personal, practice and licence data. It
 * checks the form one field at a time, creates the user remotely through VidalClient and locally
 * through UserManagementClient, then places a licence order. Field checks run in
 * PopupRegisterVidalAndActivation_Validate, keyed by field name, while OnValidate moves focus and
 * normalizes the licence and promo code before saving. OnSave creates both users inside an
 * Async.Create work step and calls ActivateLicense from the Run callback only on Success.
 * ActivateLicense mails the order, creates licences at once or clears the module flags, stores the
 * resulting UiConfig and closes the popup.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using GalsavanData.Configuration;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal.Entities;
using GalsavanData.Vidal.Results;
using ZalvoVel;
using ZalvoVel.Extensions;
using ValbeRia.Entities;
using ValbeRia.Logging;
using ArgumentException = System.ArgumentException;
using Console = System.Console;
using Exception = System.Exception;
using Log = ValbeRia.Logging.Log;

namespace Galsavan
{
    public partial class PopupRegisterVidalAndActivation : EditPopupBase
    {
        /// <summary>
        /// Shared form state read by every handler here: User, License, Profession, Discipline,
        /// PromoCode, PracticeName, the primary system choice and the terms flag.
        /// </summary>
        public ViewModels.Popups.PopupRegisterDalverexAndActivationViewModel ViewModel { get; private set; }

        public PopupRegisterVidalAndActivation()
        {
            // The view model is assigned before InitializeComponent, so it is already non-null
            // while the markup loads and while any handlers that loading triggers run.
            ViewModel = new ViewModels.Popups.PopupRegisterDalverexAndActivationViewModel(this);
            this.InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password is a plain property, not a dependency property, so the password is
        /// exposed here for validation and saving rather than held in the view model.
        /// </summary>
        public string Password
        {
            get { return this.txtPassword.Password; }
            set { this.txtPassword.Password = value; }
        }

        public string PasswordRepeat
        {
            get { return this.txtPasswordRepeat.Password; }
            set { this.txtPasswordRepeat.Password = value; }
        }
        /// <summary>
        /// Sets e.ErrorMessage for the field named by e.Key; a branch that finds no problem leaves
        /// the message unset, except the License and Tos branches, which assign null on success.
        /// </summary>
        private void PopupRegisterVidalAndActivation_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "Email":
                    // Checks run in order, and only the first failing one sets the message, so an
                    // empty address reports only the mandatory error. The umlaut check is reached
                    // only for addresses that already passed the format check.
                    if (!DataValidation.Mandatory(ViewModel.User.Email))
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                    else if (!DataValidation.EmailAddress(ViewModel.User.Email))
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                    else if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.User.Email))
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                    break;
                case "BillingEmail":
                    if (!DataValidation.Mandatory(ViewModel.User.BillingEmail))
                        e.ErrorMessage = "E-Mail-Rechnungsadresse ist ein Pflichtfeld";
                    else if (!DataValidation.EmailAddress(ViewModel.User.BillingEmail))
                        e.ErrorMessage = "E-Mail-Rechnungsadresse ist ungültig";
                    else if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.User.BillingEmail))
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Rechnungsadresse.";
                    break;
                // The password rule (length and character classes) lives in
                // DataValidation.Password; the message text here describes it and must be kept in
                // step with it.
                case "Password":
                    if (!DataValidation.Mandatory(Password))
                        e.ErrorMessage = "Bitte geben Sie ein Passwort ein";
                    else if (!DataValidation.Password(Password))
                        e.ErrorMessage = "Passwort muss zwischen 6-20 Zeichen lang sein und Groß-, Kleinbuchstaben, Zahlen sowie Sonderzeichen enthalten";
                    break;
                case "PasswordRepeat":
                    // Only equality is tested, so two empty boxes pass this key; an empty password
                    // is reported under the Password key instead.
                    if (Password != PasswordRepeat)
                        e.ErrorMessage = "Passwortwiederholung stimmt nicht überein";
                    break;
                case "Salutation":
                    if (!DataValidation.Mandatory(ViewModel.User.Salutation))
                        e.ErrorMessage = "Anrede ist ein Pflichtfeld";
                    break;
                case "FirstName":
                    if (!DataValidation.Mandatory(ViewModel.User.FirstName))
                        e.ErrorMessage = "Vorname ist ein Pflichtfeld";
                    break;
                case "LastName":
                    if (!DataValidation.Mandatory(ViewModel.User.LastName))
                        e.ErrorMessage = "Nachname ist ein Pflichtfeld";
                    break;
                case "Phone":
                    if (!DataValidation.Mandatory(ViewModel.User.Phone))
                        e.ErrorMessage = "Telefonnummer ist ein Pflichtfeld";
                    else if (!DataValidation.PhoneNumber(ViewModel.User.Phone))
                        e.ErrorMessage = "Telefonnummer ist ungültig";
                    break;
                case "Street":
                    if (!DataValidation.Mandatory(ViewModel.User.Street))
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                    break;
                case "City":
                    // The City key also covers ZipCode: zip errors take precedence and are
                    // reported under City, and City itself is checked only once the zip is present
                    // and valid.
                    if (!DataValidation.Mandatory(ViewModel.User.ZipCode))
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                    else if (!DataValidation.ZipCode(ViewModel.User.ZipCode))
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                    else if (!DataValidation.Mandatory(ViewModel.User.City))
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                    break;
                case "Bsnr":
                    if (!DataValidation.Mandatory(ViewModel.User.Bsnr))
                        e.ErrorMessage = "BSNR ist ein Pflichtfeld";
                    else if (!DataValidation.Bsnr(ViewModel.User.Bsnr))
                        e.ErrorMessage = "BSNR ist ungültig";
                    break;
                case "Profession":
                    if(!DataValidation.Mandatory(ViewModel.Profession))
                        e.ErrorMessage = "Beruf ist ein Pflichtfeld";
                    break;
                case "Discipline":
                    // Discipline is required only when the chosen profession has disciplines. With
                    // no profession selected, ?. yields null, the comparison with true is false,
                    // and no error is set.
                    if(ViewModel.Profession?.Disciplines.Any() == true && !DataValidation.Mandatory(ViewModel.Discipline))
                        e.ErrorMessage = "Fachgebiet ist ein Pflichtfeld";
                    break;
                case "Lanr1":
                    if (!DataValidation.Mandatory(ViewModel.User.Lanr1))
                        e.ErrorMessage = "LANR ist ein Pflichtfeld";
                    else if (!DataValidation.Lanr(ViewModel.User.Lanr1))
                        e.ErrorMessage = "LANR ist ungültig";
                    break;
                case "License":
                    // The accepted modules depend on the role: doctors need Base or
                    // AdditionalDoctor, dentists need Dentist or DentistGroup, psychotherapists
                    // need Psychotherapist or PsychotherapistGroup. If none of the three role
                    // flags is set, the error is always shown.
                    if (ViewModel.IsDoctor)
                        e.ErrorMessage = ViewModel.License.ModuleBase || ViewModel.License.ModuleAdditionalDoctor ? null : "Bitte wählen Sie eine Lizenz aus";
                    else if (ViewModel.IsDentist)
                        e.ErrorMessage = ViewModel.License.ModuleDentist || ViewModel.License.ModuleDentistGroup ? null : "Bitte wählen Sie eine Lizenz aus";
                    else if (ViewModel.IsPsychotherapist)
                        e.ErrorMessage = ViewModel.License.ModulePsychotherapist || ViewModel.License.ModulePsychotherapistGroup ? null : "Bitte wählen Sie eine Lizenz aus";
                    else
                        e.ErrorMessage = "Bitte wählen Sie eine Lizenz aus";
                    break;
                case "Tos":
                    // An explicit null clears a message left by an earlier validation of this key.
                    e.ErrorMessage = ViewModel.TosAccepted ? null : "Bitte akzeptieren Sie die Allgemeinen Geschäftsbedingungen";
                    break;
                case "PrimarySystemProduct":
                    if (!DataValidation.Mandatory(ViewModel.SelectedPrimarySystemProduct))
                        e.ErrorMessage = "Primärsystem ist ein Pflichtfeld";
                    break;
                case "PromoCode":
                    // An empty promo code is accepted; only a non-empty code is checked, and its
                    // out value is ignored here.
                    if (ViewModel.PromoCode.IsNullOrEmpty() == false 
                        && ViewModel.IsPromoCodeValid(ViewModel.PromoCode, out _) == false)
                        e.ErrorMessage = "Dieser Promo-Code ist ungültig.";
                    break;
                case "PracticeName":
                    if (!DataValidation.Mandatory(ViewModel.PracticeName))
                        e.ErrorMessage = "Name Praxis ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
                    break;
                default:
                    // Every key used by the validators in the markup must have a case here,
                    // otherwise validation throws.
                    throw new ArgumentException(string.Format("Validation key '{0}' not found.", e.Key));
            }
        }
    
        /// <summary>
        /// Focuses the first empty field in the order of this chain, so the user lands on the
        /// topmost missing input. It then normalizes the licence and promo code.
        /// </summary>
        protected override void OnValidate()
        {
            if (string.IsNullOrEmpty(txtEmailAddress.Text))
            {
                this.txtEmailAddress.Focus();
            }
            else if (string.IsNullOrEmpty(txtBillingEmailAddress.Text))
            {
                this.txtBillingEmailAddress.Focus();
                
            }
            else if (string.IsNullOrEmpty(Password))
            {
                this.txtPassword.Focus();
            }
            else if (string.IsNullOrEmpty(PasswordRepeat))
            {
                this.txtPasswordRepeat.Focus();
            }
            else if (string.IsNullOrEmpty(txtFirstName.Text))
            {               
                this.txtFirstName.Focus();
            }
            else if (string.IsNullOrEmpty(txtLastName.Text))
            {                
                this.txtLastName.Focus();
            }
            else if (string.IsNullOrEmpty(txtStreet.Text))
            {                
                this.txtStreet.Focus();
            }
            else if (string.IsNullOrEmpty(txtZipCode.Text))
            {
                this.txtZipCode.Focus();
            }
            else if (string.IsNullOrEmpty(txtCity.Text))
            {                
                this.txtCity.Focus();
            }
            else if (string.IsNullOrEmpty(txtPhoneNumber.Text))
            {                
                this.txtPhoneNumber.Focus();
            }
            else if (string.IsNullOrEmpty(cmBxPrimarySystem.Text))
            {                
                this.cmBxPrimarySystem.Focus();
            }
            else if (string.IsNullOrEmpty(txtBsnr.Text))
            {                
                this.txtBsnr.Focus();
            }
            else if (string.IsNullOrEmpty(cmBxProfession.Text))
            {                
                this.cmBxProfession.Focus();
            }
            else if (string.IsNullOrEmpty(cmBxDiscipline.Text))
            {                
                this.cmBxDiscipline.Focus();
            }
            else if (string.IsNullOrEmpty(txtLanr.Text))
            {                
                this.txtLanr.Focus();
            }
            else if (string.IsNullOrEmpty(txtPracticeName.Text))
            {
                this.txtPracticeName.Focus();
            }
            else if (!(this.ViewModel.TosAccepted))
            {                
                this.cbGeneralTermsAndConditions.Focus();
            }
            
            // Runs after whichever branch above was taken, so focus always ends on the save
            // button.
            this.btnSave.Focus();

            // Wellform License
            this.ViewModel.License.Wellform();

            // Refresh validate PromoCode
            this.ViewModel.PromoCode = Entity.WellformString(ViewModel.PromoCode, true);
            // When the normalized code is valid, PromoCode is overwritten with the value
            // IsPromoCodeValid returns through its out parameter.
            if (this.ViewModel.IsPromoCodeValid(ViewModel.PromoCode, out var discountType))
            {
                this.ViewModel.PromoCode = discountType;
            }
        }

        /// <summary>
        /// The License check reads several module flags at once, so any module checkbox change
        /// re-runs it.
        /// </summary>
        private void CheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.valLicense.RaiseValidate();
        }

        /// <summary>
        /// Re-runs the terms validation as soon as the checkbox changes, without waiting for the
        /// next full validation.
        /// </summary>
        private void cbGeneralTermsAndConditions_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.valTos.RaiseValidate();
        }
    
        /// <summary>
        /// Builds the remote user from the form, then runs creation inside Async.Create with a busy
        /// indicator. The Run callback receives the VidalCreateUserResult and either activates the
        /// licence or shows a dialog.
        /// </summary>
        protected override void OnSave()
        {
            var vidalUser = VidalUser.FromUser(this.ViewModel.User, 0);
            // A lookup that finds nothing leaves the Id null through ?., so an unknown salutation
            // or title is sent without an Id rather than failing here.
            vidalUser.SalutationId = DataLookup.GetSalutation(this.ViewModel.User.Salutation)?.Id;
            vidalUser.TitleId = DataLookup.GetTitle(this.ViewModel.User.Title)?.Id;
            vidalUser.ProfessionId = ViewModel.Profession?.Id;
            vidalUser.DisciplineId = ViewModel.Discipline?.Id;
            // The password is read from the control here, outside the lambda passed to
            // Async.Create, and only this local is used inside it.
            var password = this.Password;

            Async.Create(() =>
            {
                // This one snapshot of existing users serves both the duplicate-email check and
                // the user-name uniqueness loop below.
                var userCollection = Singletons.Session.UserManagementClient.GetUsers();
                // The comparison ignores case. A match returns before VidalClient.CreateUser, so
                // no remote account is created for a known email.
                if (userCollection.Any(u => string.Equals(u.Email, ViewModel.User.Email, SpecialStringComparisons.IgnoreCase)))
                    return VidalCreateUserResult.UserAlreadyExists;

                Log.Write(LogEntrySeverity.Information, LogEntrySource.RemoteService, LogEntryType.Technical, "Creating vidal user.");
                var vidalCreateUser = Singletons.Session.VidalClient.CreateUser(vidalUser, password);

                // The local user is created only after the remote creation succeeds; any other
                // result is passed straight to the Run callback.
                if (vidalCreateUser.Result == VidalCreateUserResult.Success)
                {
                    int i = 0;
                    // Builds a user name from the email text before "@", keeping letters and
                    // digits, with no suffix on the first pass and then suffixes 1, 2 and so on.
                    // If base B is taken, the candidates go B, B1, B2 until one is not in the
                    // snapshot. The body, which also copies VidalGuid and the address fields, runs
                    // only when a name has to be chosen.
                    while (this.ViewModel.User.UserName == null || userCollection.Any(u => u.UserName.Equals(ViewModel.User.UserName, SpecialStringComparisons.IgnoreCase)))
                    {
                        this.ViewModel.User.UserName = ViewModel.User.Email.SubstringUntil("@").Where(c => c.IsLetterOrDigit()).AsString() + (i == 0 ? null : i.ToString());
                        this.ViewModel.User.VidalGuid = vidalCreateUser.User?.Guid;

                        // Weitergabe der User-Felder ans License-Objekt für Bestellung
                        this.ViewModel.License.PracticeName = this.ViewModel.PracticeName;
                        this.ViewModel.License.Street = this.ViewModel.User.Street;
                        this.ViewModel.License.ZipCode = this.ViewModel.User.ZipCode;
                        this.ViewModel.License.City = this.ViewModel.User.City;
                        this.ViewModel.License.Email = this.ViewModel.User.Email;
                        this.ViewModel.License.BillingEmail = this.ViewModel.User.BillingEmail;
                        this.ViewModel.License.Phone = this.ViewModel.User.Phone;
                        i++;
                    }

                    // Beruf/Fachgebiet dem User hinzufügen
                    this.ViewModel.User.ProfessionId = ViewModel.Profession?.Id ;
                    this.ViewModel.User.DisciplineId = ViewModel.Discipline?.Id;

                    // Newsletter GelbeListe bestellen
                    if (ViewModel.NewsletterGelbeListe)
                    {
                        // The newsletter is ordered with the remote user's Guid, which is null if
                        // the result carried no user.
                        Singletons.Session.GelbeListeClient.OrderNewsletter(vidalCreateUser.User?.Guid, true);
                        Log.Write(LogEntrySeverity.Information, LogEntrySource.GelbeListeClient, LogEntryType.Technical, "Newsletter for Vidal-Guid: " + vidalCreateUser.User?.Guid + " has been ordered.");
                    }

                    // Every role flagged IsDefault is added to the new user before it is created.
                    Singletons.Session.UserManagementClient.GetRoles().Where(r => r.IsDefault).ForEach(r => this.ViewModel.User.Roles.Add(r));
                    // The user joins the first business unit with no parent; First throws if no
                    // such unit exists.
                    this.ViewModel.User.BusinessUnits.Add(Singletons.Session.UserManagementClient.GetBusinessUnits().First(businessUnit => businessUnit.ParentBusinessUnit == null));
                    Singletons.Session.UserManagementClient.CreateUser(this.ViewModel.User);
                    
                    // The list is fetched again to find the Id assigned to the new user by email,
                    // because the later UpdateUser in ActivateLicense works on this same User
                    // object.
                    userCollection = Singletons.Session.UserManagementClient.GetUsers();
                    if (userCollection.Any(u => string.Equals(u.Email, ViewModel.User.Email, SpecialStringComparisons.IgnoreCase)))
                    {
                        this.ViewModel.User.Id = userCollection.First(u => string.Equals(u.Email, ViewModel.User.Email, SpecialStringComparisons.IgnoreCase)).Id;
                    }
                    // Marks the session's database as no longer empty now that a user exists.
                    Singletons.Session.Current.IsDatabaseEmpty = false;
                }

                return vidalCreateUser.Result;
            }).BusyIndicator(this).Run(result =>
            {
                // Runs with the result of the work step. UserAlreadyExists and SamlError only show
                // dialogs and leave the popup open for another attempt.
                switch (result)
                {
                    case VidalCreateUserResult.Success:
                        this.ActivateLicense();
                        break;
                    case VidalCreateUserResult.UserAlreadyExists:
                        Dialog.Warning("Registrierung", "Ein Benutzer mit der angegebenen E-Mail-Adresse ist bereits registriert.");
                        break;
                    case VidalCreateUserResult.SamlError:
                        Dialog.Error("Bei der Registrierung ist ein Fehler aufgetreten.");
                        break;
                    default:
                        // Any result not listed above throws, so new VidalCreateUserResult values
                        // need a case here.
                        throw new InvalidEnumArgumentException();
                }
            });
        }

        /// <summary>
        /// Mails the order, then either creates the licences at once (instant-access promo code) or
        /// clears the module flags and reports a manual check. It then stores the ordered licence
        /// in the UI config and on the user, saves the user and closes the popup. If the mail
        /// fails, it only shows an error.
        /// </summary>
        private void ActivateLicense()
        {
            var additionalLicenses = new string[0];
            var userCollection = Singletons.Session.UserManagementClient.GetUsers();
            // Hzv takes precedence over AdFree; AdFree is added only alongside Base or
            // AdditionalDoctor, and otherwise the extra list stays empty.
            if (this.ViewModel.License.ModuleHzv)
                additionalLicenses = new[] { VidalLicenseNames.GetDisplayName("data4doc_hzv", singleLicense: false) };
            else if (this.ViewModel.License.ModuleAdFree)
            {
                if (this.ViewModel.License.ModuleBase || this.ViewModel.License.ModuleAdditionalDoctor)
                    additionalLicenses = new[] { VidalLicenseNames.GetDisplayName("data4doc_adfree", singleLicense: false) };
            }

            // The same licence yields two names: one with singleLicense false, used in the order
            // mail, and one with the default argument.
            var licenseName = VidalLicenseNames.GetLicenseName(this.ViewModel.License, false);

            var singleLicenseName = VidalLicenseNames.GetLicenseName(this.ViewModel.License);
            
            //Weitergabe des Primärsystems an das License-Objekt für den OrderMailTemplate
            this.ViewModel.License.SelectedPrimarySystemProduct = this.ViewModel.SelectedPrimarySystemProduct;

            // GenerateMailTemplate fills backgroundColor through ref, and that value is then
            // passed to MailTemplate.
            var backgroundColor = string.Empty;
            var mailTemplate = OrderMailTemplate.GenerateMailTemplate(this.ViewModel.PracticeName, this.ViewModel.License.Street, this.ViewModel.License.ZipCode, this.ViewModel.License.City,
                this.ViewModel.License.Email, this.ViewModel.License.BillingEmail, this.ViewModel.License.Phone, this.ViewModel.SelectedPrimarySystemProduct, this.ViewModel.User.VidalGuid, 
                licenseName, additionalLicenses, ViewModel.PromoCode, singleLicense: false, ref backgroundColor);

            // A false return leaves the user, config and popup untouched apart from the error
            // dialog.
            if (OrderServerClient.MailTemplate("data4doc: Bestellung", mailTemplate, backgroundColor))
            {
                bool promoCodeSuccess = false;
                // Only instant-access codes create licences right away; any other code, or none,
                // takes the manual path below.
                var promoCodeDiscountType = this.ViewModel.IsPromoCodeInstantAccess(ViewModel.PromoCode);
                if (promoCodeDiscountType)
                {
                    promoCodeSuccess = true;
                    // Each selected module gets its own licence with the same fixed expiry and the
                    // promo code. They are issued for Singletons.Session.Current.User's VidalGuid.
                    if (this.ViewModel.License.ModuleBase)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_base",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = this.ViewModel.PromoCode
                        });
                    if (this.ViewModel.License.ModuleAdditionalDoctor)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_additionaldoctor",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = this.ViewModel.PromoCode
                        });
                    if (this.ViewModel.License.ModuleDentist)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_dentist",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = this.ViewModel.PromoCode
                        });
                    if (this.ViewModel.License.ModuleDentistGroup)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_dentistgroup",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = this.ViewModel.PromoCode
                        });
                    if (this.ViewModel.License.ModulePsychotherapist)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_psychotherapist",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = this.ViewModel.PromoCode
                        });
                    if (this.ViewModel.License.ModulePsychotherapistGroup)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_psychotherapistgroup",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = this.ViewModel.PromoCode
                        });
                    // Hzv and AdFree licences carry no promo code and follow the same precedence
                    // as the extra licence list built at the start.
                    if (this.ViewModel.License.ModuleHzv)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_hzv",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                        });
                    else if (this.ViewModel.License.ModuleAdFree)
                    {
                        if (this.ViewModel.License.ModuleBase || this.ViewModel.License.ModuleAdditionalDoctor)
                        {
                            Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                            {
                                Product = "data4doc_adfree",
                                CreatedDate = DateTime.Today,
                                ExpiryDate = new DateTime(2099, 1, 1),
                            });
                        }
                    }
                    Dialog.Information("Lizenzierung", "Ihre Bestellung wurde aufgegeben.\r\nDie gewählten Module stehen Ihnen ab sofort zur Verfügung.");
                }
                else
                {
                    // CSharp.Try wraps the order-info call so its outcome does not stop the flag
                    // reset and dialog that follow.
                    CSharp.Try(() => OrderServerClient.OrderInfo(this.ViewModel.License.FirstName, this.ViewModel.License.LastName, this.ViewModel.License.Email));
                    // Clearing every module flag makes the UI licence built below record a null
                    // expiry for each module until the order has been checked.
                    this.ViewModel.License.ModuleBase = false;
                    this.ViewModel.License.ModuleDentist = false;
                    this.ViewModel.License.ModuleAdditionalDoctor = false;
                    this.ViewModel.License.ModuleDentistGroup = false;
                    this.ViewModel.License.ModulePsychotherapist = false;
                    this.ViewModel.License.ModulePsychotherapistGroup = false;
                    this.ViewModel.License.ModuleAdFree = false;
                    this.ViewModel.License.ModuleHzv = false;
                    Dialog.Information("Registrierung und Bestellung", "Vielen Dank für Ihre Registrierung und Bestellung! In Kürze erhalten Sie eine E-Mail zur Bestätigung Ihrer E-Mail-Adresse." + 
                                                                       "\r\n\r\nWir sind verpflichtet zu prüfen, ob die Bestellung von einer zur Verordnung berechtigten Person erfolgte," + 
                                                                       "\r\ndaher wird die Rezeptfunktion erst nach Überprüfung durch unsere Mitarbeiter freigeschaltet." +
                                                                       "\r\n\r\nSie erhalten eine separate E-Mail mit der Bestätigung Ihrer Freischaltung an die angegebene E-Mail-Adresse.");
                }

                // The current UI config is copied, then the copy gets the licence with expiries
                // set for each module flag still true.
                var uiConfig = new UiConfig(Config.ViewState.CurrentUiConfig);
                var uiUserLicense = new UserLicense(ViewModel.License);
                uiUserLicense.ModuleBaseExpiry = ViewModel.License.ModuleBase ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModuleAdditionalDoctorExpiry = ViewModel.License.ModuleAdditionalDoctor ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModuleDentistExpiry = ViewModel.License.ModuleDentist ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModuleDentistGroupExpiry = ViewModel.License.ModuleDentistGroup ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModulePsychotherapistExpiry = ViewModel.License.ModulePsychotherapist ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModulePsychotherapistGroupExpiry = ViewModel.License.ModulePsychotherapistGroup ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModuleHzvExpiry = ViewModel.License.ModuleHzv ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiUserLicense.ModuleAdFreeExpiry = ViewModel.License.ModuleAdFree ? new DateTime(2099, 1, 1) : (DateTime?)null;
                uiConfig.License = uiUserLicense;
                uiConfig.LicenseWasOrdered = true;
                // LicenseComplete is true only when the instant-access path created the licences.
                uiConfig.LicenseComplete = promoCodeSuccess;
                var orderedLicense = uiConfig;
                Config.ViewState.CurrentUiConfig = orderedLicense;
                this.ViewModel.User.UiConfig = orderedLicense;

                // Saves the user with the new UiConfig; the same object is also set as the current
                // view-state config above.
                Singletons.Session.UserManagementClient.UpdateUser(this.ViewModel.User, false, true, true, false, false);
                // The popup closes only after a successful order mail.
                this.Close();
            }
            else
                Dialog.Information("Lizenzierung", "Beim Bestellvorgang ist ein Fehler aufgetreten.");
        }
    }
}
