/*
 * Drives a care registration popup: it checks the entered account, facility and optional invoice
 * address, then runs registration, login, license order, license check, system registration and a
 * final session login as a chain of Async.Create(...).Run(...) calls. Most Run callbacks start the
 * next step only on Success. Otherwise they mark their step Failed, add a message and end the
 * chain there. The license check is the one step that continues in every case. Progress is
 * reported through the view model's step status setters and ProcessingStepStatusMessages. The
 * fields hardwareId, careAccount and careCurrentLogin carry state between steps, so each must be
 * set by an earlier step before a later one reads it.
 */
using Galsavan.Models.Care;
using ObnoNix;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ZalvoVel.Extensions;
using ValbeRia.IO;
using ValbeRia.Logging;
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace Galsavan.Care
{
    /// <summary>
    /// Interaction logic for PopupRegisterCare.xaml
    /// </summary>
    public partial class PopupRegisterCare : EditPopupBase
    {
        #region Fields

        /// <summary>
        /// Read once in the constructor by CreateHardwareId and reused as the system id for
        /// workstation creation, the license lookup, system registration and the final login. It
        /// keeps its default null if both attempts there throw.
        /// </summary>
        string hardwareId;

        /// <summary>
        /// Null until the first Success in OnSave, then holds the account entered at that time.
        /// While it is set, OnSave skips the server Registration call, and Login and
        /// FinishRegistration read its email and password.
        /// </summary>
        CareAccount careAccount;

        /// <summary>
        /// Set only by a successful Login. VerifyLicense and RegisterWorkstation read its
        /// FacilityId, so they must run after Login has succeeded.
        /// </summary>
        CareLogin careCurrentLogin;

        #endregion

        /// <summary>
        /// ViewModel is created and the hardware id fetched before InitializeComponent.
        /// ContentOrder is a named element created by InitializeComponent, so LoadData on its view
        /// model has to come last.
        /// </summary>
        public PopupRegisterCare()
        {
            ViewModel = new PopupRegisterCareViewModel(this);

            CreateHardwareId();

            InitializeComponent();

            ContentOrder.ViewModel.LoadData();
        }

        #region Properties

        public PopupRegisterCareViewModel ViewModel { get; private set; }

        /// <summary>
        /// Passes straight through to the password box, since the password is not held on the view
        /// model. nameof(Password) also serves as its validation key.
        /// </summary>
        public string Password
        {
            get
            {
                return txtPassword.Password;
            }
            set
            {
                txtPassword.Password = value;
            }
        }

        /// <summary>
        /// Same pass-through for the repeat box. It is only compared against Password during
        /// validation and is never sent with any request.
        /// </summary>
        public string PasswordRepeat
        {
            get
            {
                return txtPasswordRepeat.Password;
            }
            set
            {
                txtPasswordRepeat.Password = value;
            }
        }

        /// <summary>
        /// Overwritten by both PopupRegisterCare_Validate and OnValidate, so it reflects only the
        /// most recent check, not the whole form.
        /// </summary>
        public bool IsValid { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Handles one validation key per call. IsValid is reset to true, then the checks for that
        /// key run in order. The first failure sets ErrorMessage, sets IsValid to false and leaves
        /// the switch, so each key yields at most one message.
        /// </summary>
        private void PopupRegisterCare_Validate(object sender, ValidationEventArgs e)
        {
            IsValid = true;

            switch (e.Key)
            {
                // The login email must be present, be a valid address and pass the umlaut check,
                // in that order. An empty value therefore reports only the mandatory message.
                case nameof(PopupRegisterCareViewModel.AccountEmail):
                    if (!DataValidation.Mandatory(ViewModel.AccountEmail))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.EmailAddress(ViewModel.AccountEmail))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.DalverexEmailUmlautRestriction(ViewModel.AccountEmail))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                        IsValid = false;
                        break;
                    }

                    break;

                // An empty password reports the mandatory message. Otherwise
                // DataValidation.Password decides, and the message spells out its rule to the
                // user.
                case nameof(Password):
                    if (!DataValidation.Mandatory(Password))
                    {
                        e.ErrorMessage = "Bitte geben Sie ein Passwort ein";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.Password(Password))
                    {
                        e.ErrorMessage = "Passwort muss zwischen 6-20 Zeichen lang sein und Groß-, Kleinbuchstaben, Zahlen sowie Sonderzeichen enthalten";
                        IsValid = false;
                        break;
                    }
                    break;

                // Uses the string != operator, an ordinal comparison, so a repeat that differs
                // only in case fails. Two empty boxes compare equal and pass here; OnValidate
                // catches the empty case.
                case nameof(PasswordRepeat):
                    if (Password != PasswordRepeat)
                    {
                        e.ErrorMessage = "Passwortwiederholung stimmt nicht überein";
                        IsValid = false;
                        break;
                    }
                    break;

                case nameof(PopupRegisterCareViewModel.Name):
                    if (!DataValidation.Mandatory(ViewModel.Name))
                    {
                        e.ErrorMessage = "Name der Einrichtung ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
                        IsValid = false;
                        break;
                    }

                    break;

                case nameof(PopupRegisterCareViewModel.Street):
                    if (!DataValidation.Mandatory(ViewModel.Street))
                    {
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    break;

                // The City key also covers the postcode. It checks that Postcode is present and
                // well formed before checking City, so one message slot serves both inputs.
                case nameof(PopupRegisterCareViewModel.City):
                    if (!DataValidation.Mandatory(ViewModel.Postcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.ZipCode(ViewModel.Postcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.Mandatory(ViewModel.City))
                    {
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }
                    break;

                // The facility's contact email goes through the same three checks as the account
                // email.
                case nameof(PopupRegisterCareViewModel.Email):
                    if (!DataValidation.Mandatory(ViewModel.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.EmailAddress(ViewModel.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                        IsValid = false;
                        break;
                    }

                    if (!DataValidation.DalverexEmailUmlautRestriction(ViewModel.Email))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                        IsValid = false;
                        break;
                    }

                    break;

                // Invoice keys only check anything when HasInvoiceAddress is true. Otherwise they
                // pass whatever the fields hold.
                case nameof(PopupRegisterCareViewModel.InvoiceStreet):
                    if (ViewModel.HasInvoiceAddress && !DataValidation.Mandatory(ViewModel.InvoiceStreet))
                    {
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    break;

                case nameof(PopupRegisterCareViewModel.InvoiceCity):
                    if (ViewModel.HasInvoiceAddress && !DataValidation.Mandatory(ViewModel.InvoicePostcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    if (ViewModel.HasInvoiceAddress && !DataValidation.ZipCode(ViewModel.InvoicePostcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                        IsValid = false;
                        break;
                    }

                    if (ViewModel.HasInvoiceAddress && !DataValidation.Mandatory(ViewModel.InvoiceCity))
                    {
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }
                    break;

                // Keyed by the literal "InvoicePhone" rather than the property name
                // InvoicePhoneNumber. A caller must raise exactly this string; any other string
                // reaches the default branch and throws.
                case "InvoicePhone":
                    if (ViewModel.HasInvoiceAddress && !DataValidation.Mandatory(ViewModel.InvoicePhoneNumber))
                    {
                        e.ErrorMessage = "Telefonnummer ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    if (ViewModel.HasInvoiceAddress && !DataValidation.PhoneNumber(ViewModel.InvoicePhoneNumber))
                    {
                        e.ErrorMessage = "Telefonnummer ist ungültig";
                        IsValid = false;
                        break;
                    }

                    break;

                case nameof(PopupRegisterCareViewModel.InvoiceEmail):
                    if (ViewModel.HasInvoiceAddress && !DataValidation.Mandatory(ViewModel.InvoiceEmail))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                        IsValid = false;
                        break;
                    }

                    if (ViewModel.HasInvoiceAddress && !DataValidation.EmailAddress(ViewModel.InvoiceEmail))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                        IsValid = false;
                        break;
                    }

                    if (ViewModel.HasInvoiceAddress && !DataValidation.DalverexEmailUmlautRestriction(ViewModel.InvoiceEmail))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                        IsValid = false;
                        break;
                    }

                    break;

                // An unknown key throws instead of passing, so every key raised for this popup
                // needs a case here.
                default:
                    throw new ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }

        /// <summary>
        /// Public wrapper that returns the base class's RaiseValidate result.
        /// </summary>
        public bool Validate()
        {
            return RaiseValidate();
        }

        /// <summary>
        /// Only checks that required inputs are non-empty. It goes in screen order from account
        /// email down to invoice email and stops at the first empty one, focusing it. Format rules
        /// are left to PopupRegisterCare_Validate.
        /// </summary>
        protected override void OnValidate()
        {
            IsValid = true;
            // Read once, so all four invoice checks use the same value. Without an invoice address
            // they are skipped.
            var hasInvoiceAddress = ViewModel.HasInvoiceAddress;

            if (txtAccountEmail.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtAccountEmail.Focus();
                return;
            }

            if (Password.IsNullOrEmpty())
            {
                IsValid = false;
                txtPassword.Focus();
                return;
            }

            if (PasswordRepeat.IsNullOrEmpty())
            {
                IsValid = false;
                txtPasswordRepeat.Focus();
                return;
            }

            if (txtName.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtName.Focus();
                return;
            }

            if (txtStreet.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtStreet.Focus();
                return;
            }

            if (txtZipCode.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtZipCode.Focus();
                return;
            }

            if (txtCity.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtCity.Focus();
                return;
            }

            if (txtContactEmail.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtContactEmail.Focus();
                return;
            }

            if (hasInvoiceAddress && txtInvoiceStreet.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtInvoiceStreet.Focus();
                return;
            }

            if (hasInvoiceAddress && txtInvoiceZipCode.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtInvoiceZipCode.Focus();
                return;
            }

            if (hasInvoiceAddress && txtInvoiceCity.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtInvoiceCity.Focus();
                return;
            }

            if (hasInvoiceAddress && txtInvoiceEmail.Text.IsNullOrEmpty())
            {
                IsValid = false;
                txtInvoiceEmail.Focus();
                return;
            }
        }

        protected override void OnSave()
        {
            // SaveCommand_Execute runs before the license and promo checks, so it runs even when
            // one of them stops the save.
            ViewModel.SaveCommand_Execute();

            var contentOrderViewModel = ContentOrder.ViewModel;
            // A license must be chosen in the order part. RegisterWorkstation later derives the
            // user count from this license.
            if (contentOrderViewModel.SelectedOrderLicense is null)
            {
                Dialog.Warning("Registrierung", "Bitte wählen Sie eine Lizenz aus.");
                return;
            }

            // Null or empty promo codes pass. A code of 21 characters is rejected before any
            // request is built.
            if (!string.IsNullOrEmpty(contentOrderViewModel.PromoCode) && contentOrderViewModel.PromoCode.Length > 20)
            {
                Dialog.Warning("Registrierung", "Der Promo-Code darf maximal 20 Zeichen lang sein.");
                return;
            }

            var password = Password;

            // PartnerId stays null when no partner is selected.
            var careNewFacility = new CareFacility()
            {
                Name = ViewModel.Name,
                Street = ViewModel.Street,
                Postcode = ViewModel.Postcode,
                City = ViewModel.City,
                Email = ViewModel.Email,
                PhoneNumber = ViewModel.PhoneNumber,
                HasInvoiceAddress = ViewModel.HasInvoiceAddress,
                PartnerId = ViewModel.SelectedPartner?.Id
            };

            // Invoice fields are copied only when the invoice address option is on, so otherwise
            // the facility carries no invoice data.
            if (ViewModel.HasInvoiceAddress)
            {
                careNewFacility.InvoiceStreet = ViewModel.InvoiceStreet;
                careNewFacility.InvoicePostcode = ViewModel.InvoicePostcode;
                careNewFacility.InvoiceCity = ViewModel.InvoiceCity;
                careNewFacility.InvoiceEmail = ViewModel.InvoiceEmail;
                careNewFacility.InvoicePhoneNumber = ViewModel.InvoicePhoneNumber;
            }

            // This object becomes careAccount on success and supplies the credentials for Login
            // and FinishRegistration.
            var careNewAccount = new CareAccount()
            {
                Email = ViewModel.AccountEmail,
                Password = password
            };

            Async.Create(() => {
                // Looks up existing users by email, ignoring case through
                // EqualsInvariantIgnoreCase. A match returns a locally built UserAlreadyExists
                // result without calling Registration, and the failure branch below reports
                // "Benutzer existiert bereits".
                var galsavanUsers = Singletons.Session.UserManagementClient.GetUsers();
                var isAlreadyRegistered = false;

                foreach (var user in galsavanUsers.Cast<GalsavanData.UserManagement.Entities.GalsavanUser>())
                {
                    if (user.Email.Equals(ViewModel.AccountEmail, ZalvoVel.SpecialStringComparisons.EqualsInvariantIgnoreCase))
                    {
                        isAlreadyRegistered = true;
                        break;
                    }
                }

                if (isAlreadyRegistered)
                {
                    var result = new CareRegistration()
                    {
                        Status = CareResponseStatus.UserAlreadyExists
                    };

                    return result;
                }

                // When careAccount is already set from an earlier successful save, Registration is
                // not repeated. A local Success result lets the chain resume at Login.
                if (careAccount is null)
                    return Singletons.Session.CareClient.Registration(careNewFacility, careNewAccount);
                else
                    return new CareRegistration() { Status = CareResponseStatus.Success };
            }
            ).Run((CareRegistration result) =>
            {
                // On success the registration step is marked done. The new account's email and
                // encrypted password go onto ViewModel.User for the later CreateCareUser call, and
                // then Login follows.
                if (result.Status == CareResponseStatus.Success)
                {
                    ViewModel.UpdateRegistrationStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Success);
                    ViewModel.ProcessingStepStatusMessages.Add("Ihre Registrierung war erfolgreich.");

                    // Only the first success stores the account. Later runs keep the stored one
                    // even if the inputs have changed.
                    if (careAccount is null)
                    {
                        careAccount = careNewAccount;
                        ViewModel.User.Email = careAccount.Email;
                        ViewModel.User.Password = StaticEncryption.EncryptString(careAccount.Password);
                    }

                    Login();
                }
                else
                {
                    // A failure ends the chain here. AddStatusResultMessage turns the status and
                    // error code into a message.
                    ViewModel.UpdateRegistrationStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Failed);
                    AddStatusResultMessage(result.Status, result.ErrorCode);
                }
            });
        }

        /// <summary>
        /// Logs into the care service with the stored plain credentials. On success it records the
        /// login and creates the local care user. It then looks that user up again by email, so the
        /// stored copy replaces ViewModel.User before the workstation is created.
        /// </summary>
        private void Login()
        {

            Async.Create(() =>
            {
                return Singletons.Session.CareClient.Login(careAccount.Email, careAccount.Password);
            }).Run((CareLogin result) =>
            {
                if (result.Status == CareResponseStatus.Success)
                {
                    careCurrentLogin = result;

                    // The FacilityId from this response is what the later license and system calls
                    // use.
                    ViewModel.User.CareFacilityId = careCurrentLogin.FacilityId;
                    ViewModel.User.MedicSessionId = Singletons.Session.Current.CareMedicSessionId;
                    ViewModel.User.UiConfig = Config.ViewState.CurrentUiConfig;

                    Singletons.Session.UserManagementClient.CreateCareUser(ViewModel.User);

                     // Reloaded after CreateCareUser, so the stored user object replaces the one
                     // built in this popup. If no email matches, no workstation is created, but
                     // the order still proceeds.
                     var galsavanUsers = Singletons.Session.UserManagementClient.GetUsers();
                    GalsavanData.UserManagement.Entities.GalsavanUser userFoundByEmail = null;

                    foreach (var user in galsavanUsers.Cast<GalsavanData.UserManagement.Entities.GalsavanUser>())
                    {
                        if (user.Email.Equals(ViewModel.User.Email, ZalvoVel.SpecialStringComparisons.EqualsInvariantIgnoreCase))
                        {
                            userFoundByEmail = user;
                            break;
                        }
                    }

                    if (userFoundByEmail is not null)
                    {
                        ViewModel.User = userFoundByEmail;
                        CreateWorkstation();
                    }

                    ViewModel.ProcessingStepStatusMessages.Add("Ihr Login war erfolgreich.");

                    // RegisterLicense runs whether or not the user was found again.
                    RegisterLicense();
                }
                else
                {
                    // A login failure is reported on the registration step's status.
                    ViewModel.UpdateRegistrationStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Failed);
                    AddStatusResultMessage(result.Status, result.ErrorCode);
                }
            });
        }

        /// <summary>
        /// Replaces the current UI config with a new UiConfig built from it. It then registers this
        /// machine under the hardware id as a server workstation using that config.
        /// </summary>
        private void CreateWorkstation()
        {
            var newCurrentUiConfig = new GalsavanData.Configuration.UiConfig(Config.ViewState.CurrentUiConfig);

            Config.ViewState.CurrentUiConfig = newCurrentUiConfig;

            var workstation = new GalsavanData.UserManagement.Entities.GalsavanWorkstation()
            {
                HardwareId = hardwareId,
                MachineName = Environment.MachineName,
                UiConfig = newCurrentUiConfig,
                IsServer = true,
            };

            Singletons.Session.UserManagementClient.CreateWorkstation(workstation);
        }

        /// <summary>
        /// Erstellt die Bestellung ueber die Care-API.
        /// Verwendet das CareClient.PostOrder() Endpunkt um die Lizenz zu bestellen.
        /// </summary>
        /// <remarks>
        /// Ablauf:
        /// 1. Sammelt Bestelldaten aus dem ViewModel (Lizenz-ID, Module, weitere Benutzer, Notizen, Promo-Code)
        /// 2. Sendet die Bestellung an die API mit PostOrder()
        /// 3. Bei Erfolg: Zeigt Bestätigung mit Bestellnummer an
        /// 4. Bei Fehler: Zeigt Fehlerdetails an
        /// 5. Ruft VerifyLicense() auf um Lizenzfreischaltung zu pruefen
        /// </remarks>
        private void RegisterLicense()
        {
            var viewModel = ContentOrder.ViewModel;
            var selectedLicense = viewModel.SelectedOrderLicense;
            var selectedModules = viewModel.OrderModules;

            // Bestelldaten vorbereiten
            var order = new CareOrder();

            // Basis-Lizenz-ID hinzufügen
            order.LicenseId = selectedLicense?.Id;

            // Module zur Bestellung hinzufuegen (nur selektierte und nicht bereits inkludierte)
            // Bereits inkludierte Module (IsIncluded = true) werden von der Lizenz abgedeckt
            var hasSelectedModules = false;
            // Makes two passes over the modules. The first counts selected modules that are not
            // already included, so the array can be sized exactly; the second fills it. Example: A
            // selected, B selected but included, C unselected gives moduleCount 1 and ModuleIds
            // holding only A's id. With no such module, ModuleIds is not assigned.
            var moduleCount = 0;
            
            foreach (var module in selectedModules)
            {
                if (module.IsSelected && !module.IsIncluded)
                {
                    hasSelectedModules = true;
                    moduleCount++;
                }
            }
            
            if (hasSelectedModules)
            {
                var moduleIds = new string[moduleCount];
                var index = 0;
                
                foreach (var module in selectedModules)
                {
                    if (module.IsSelected && !module.IsIncluded)
                    {
                        moduleIds[index++] = module.Id;
                    }
                }

                order.ModuleIds = moduleIds;
            }

            // Zusätzliche Benutzer und Notizen
            order.AdditionalUsers = viewModel.AdditionalUsers;
            // Null notes are sent as an empty string. AdditionalUsers and PromoCode are passed as
            // they are, so a null promo code stays null.
            order.Notes = viewModel.Notes ?? string.Empty;

            // Promo-Code hinzufuegen
            order.PromoCode = viewModel.PromoCode;

            // API-Aufruf asynchron ausfuehren
            Async.Create(() =>
                Singletons.Session.CareClient.PostOrder(order)
            ).Run((CarePostOrder result) =>
            {
                if (result.Status == CareResponseStatus.Success)
                {

                    // The order step is marked done before the message with the returned
                    // OrderNumber is added.
                    ViewModel.UpdateOrderStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Success);

                    // Erfolg: Bestellung wurde aufgegeben
                    // Bestellnummer wird dem Benutzer angezeigt
                    var successMessage = "Ihre Bestellung wurde erfolgreich übermittelt." + Environment.NewLine +
                                       "Sie erhalten in kürze auch noch eine Bestätigung via E-Mail." + Environment.NewLine +
                                       "Bestellnummer: " + result.OrderNumber;
                   
                    ViewModel.ProcessingStepStatusMessages.Add(successMessage);

                    // VerifyLicense follows only a successful order.
                    VerifyLicense();

                }
                else
                {
                    ViewModel.UpdateOrderStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Failed);
                    // The prefix ends with a newline, so the status text appears on its own line.
                    AddStatusResultMessage(result.Status, result.ErrorCode, "Die Bestellung wurde mit folgender Fehlermeldung beendet: " + Environment.NewLine);
                }
            });
        }

        /// <summary>
        /// Asks for the license of the logged-in facility on this hardware id. Success maps to step
        /// status Success, LicenseAssignedToUserNotActivated to Waiting, and any other status to
        /// Failed.
        /// </summary>
        private void VerifyLicense()
        {
            Async.Create(() =>
            {
                return Singletons.Session.CareClient.GetLicense(careCurrentLogin.FacilityId, hardwareId);
            }).Run((CareGetLicense result) =>
            {
                if (result.Status == CareResponseStatus.Success)
                {
                    ViewModel.UpdateLicenseStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Success);
                    ViewModel.ProcessingStepStatusMessages.Add("Lizenz wurde freigeschaltet.");
                }
                else if (result.Status == CareResponseStatus.LicenseAssignedToUserNotActivated)
                {
                    ViewModel.UpdateLicenseStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Waiting);
                    ViewModel.ProcessingStepStatusMessages.Add("Die Lizenz wartet noch auf Zuweisung.");
                }
                else
                {
                    ViewModel.UpdateLicenseStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Failed);
                    ViewModel.ProcessingStepStatusMessages.Add("Bei der Lizenzüberprüfung ist ein Fehler aufgetreten.");
                }

                // Runs after all three outcomes, so system registration goes ahead even when the
                // license check fails or is still waiting.
                RegisterWorkstation();
            });
        }

        /// <summary>
        /// Registers this machine with the facility as an account system named after the machine
        /// and its hardware id.
        /// </summary>
        private void RegisterWorkstation()
        {
            Async.Create(() =>
            {
                var usercount = 0;
                // The user count is the license's IncludedUsers plus AdditionalUsers; for example,
                // 5 included and 2 additional gives 7. With no license selected the count stays 0.
                var orderLicense = ContentOrder.ViewModel.SelectedOrderLicense;

                if (orderLicense is not null)
                {
                    usercount = orderLicense.IncludedUsers + ContentOrder.ViewModel.AdditionalUsers;
                }

                var careAccountSystem = new CareAccountSystem()
                {
                    SystemId = hardwareId,
                    Name = Environment.MachineName,
                    UserCount = usercount
                };

                return Singletons.Session.CareClient.AddAccountSystem(careCurrentLogin.FacilityId, careAccountSystem);
            }).Run((CareResult result) =>
            {
                if (result.Status == CareResponseStatus.Success)
                {
                    ViewModel.UpdateSystemRegistrationStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Success);
                    ViewModel.ProcessingStepStatusMessages.Add("System wurde erfolgreich registriert.");
                    // FinishRegistration runs only after the system has been registered
                    // successfully.
                    FinishRegistration();

                }
                else
                {
                    ViewModel.UpdateSystemRegistrationStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Failed);
                    AddStatusResultMessage(result.Status, result.ErrorCode, "System-Registrierung fehlgeschlagen: ");
                }
            });
        }

        /// <summary>
        /// Performs the final care login with the stored credentials, the session's medic session
        /// id and availability setting, the hardware id and the current UI config. The result then
        /// sets the session user and the UI config.
        /// </summary>
        private void FinishRegistration()
        {
            Async.Create(() =>
            {
                return Singletons.Session.UserManagementClient.LoginCare(Singletons.Session.CareClient,
                    Singletons.Session.DataServiceClient, careAccount.Email, careAccount.Password, Singletons.Session.Current.CareMedicSessionId, Singletons.Session.Current.SetMedicAvailibility, hardwareId, Config.ViewState.CurrentUiConfig);
            }).Run(login =>
            {
                // The session workstation is read back from the server before the session login is
                // set. The user's own UI config then becomes the active one.
                Singletons.Session.Current.Workstation = Singletons.Session.UserManagementClient.GetServerWorkstation();
                Singletons.Session.Current.Login(login.User, careAccount.Email, careAccount.Password);
                Config.ViewState.UiConfig = login.User.UiConfig;

                // The completion step is marked Success once the session has been set up.
                ViewModel.UpdateCompletionStatus(PopupRegisterCareViewModel.ProcessingStepStatus.Success);
                ViewModel.ProcessingStepStatusMessages.Add("Registrierung und Lizenzierung erfolgreich abgeschlossen.");
            });
        }

        /// <summary>
        /// Builds one message from an optional prefix plus a German text for the status and appends
        /// it to ProcessingStepStatusMessages. For example, the prefix "System-Registrierung
        /// fehlgeschlagen: " with InvalidToken gives "System-Registrierung fehlgeschlagen:
        /// Ungültiger Token".
        /// </summary>
        private void AddStatusResultMessage(CareResponseStatus status, int errorCode, string startMessage = null)
        {
            // A null prefix becomes an empty string, so the status text is appended to an empty
            // message.
            var message = startMessage ?? string.Empty;

            switch (status)
            {
                case CareResponseStatus.InvalidToken:
                    message += "Ungültiger Token";
                    break;
                case CareResponseStatus.InvalidRefreshToken:
                    message += "Ungültiger Refresh-Token";
                    break;
                case CareResponseStatus.InvalidApiKey:
                    message += "Fehlender oder ungültiger API-Key";
                    break;
                case CareResponseStatus.InvalidUser:
                    message += "Ungültiger Benutzer";
                    break;
                case CareResponseStatus.InvalidParameter:
                    message += "Fehlender oder ungültiger Parameter";
                    break;
                case CareResponseStatus.MissingParameter:
                    message += "Fehlender Parameter";
                    break;
                case CareResponseStatus.ValidationFailed:
                    message += "Übergebene Daten konnten nicht validiert werden";
                    break;
                case CareResponseStatus.ValidationMismatch:
                    message += "Übergebene Daten passen nicht zusammen";
                    break;
                case CareResponseStatus.EmailInvalid:
                    message += "Die Email kann nicht verfiziert werden.";
                    break;
                case CareResponseStatus.PasswordInvalid:
                    message += "Ungültiges Passwort";
                    break;
                case CareResponseStatus.AccountDisabled:
                    message += "Benutzer ist gesperrt";
                    break;
                case CareResponseStatus.NoPassword:
                    message += "Benutzer hat kein Passwort";
                    break;
                case CareResponseStatus.UserAlreadyExists:
                    message += "Benutzer existiert bereits";
                    break;
                case CareResponseStatus.RegistrionFailed:
                    message += "Registrierung konnte nicht abgeschlossen werden";
                    break;
                case CareResponseStatus.CancelFailed:
                    message += "Kündigung konnte nicht abgeschlossen werden";
                    break;
                case CareResponseStatus.OrderFailed:
                    message += "Bestellung konnte nicht abgeschlossen werden";
                    break;
                case CareResponseStatus.AccountFailed:
                    message += "Einrichtungsdaten konnten nicht aktualisiert werden";
                    break;
                case CareResponseStatus.LicenseNotAssignedToUser:
                    message += "Dem Benutzer ist keine Lizenz zugewiesen";
                    break;
                case CareResponseStatus.LicenseAssignedToUserNotActivated:
                    message += "Die bestellte Lizenz wurde noch nicht freigeschaltet";
                    break;
                case CareResponseStatus.ProcessFailed:
                    message += "Bei der Registrierung ist ein Fehler aufgetreten.";
                    break;
                // Any status without its own case ends up here, and this is the only branch that
                // uses errorCode. An error code of 42, for instance, gives "...mit dem Fehlercode
                // 42 beendet."
                default:
                    message += $"Die Bestellung wurde mit dem Fehlercode {errorCode} beendet.";
                    break;
            }

            ViewModel.ProcessingStepStatusMessages.Add(message);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Yields the entered values in a fixed order for the base class. The password fields and
        /// the order selection are not part of it.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            yield return ViewModel.Email;
            yield return ViewModel.Name;
            yield return ViewModel.Street;
            yield return ViewModel.Postcode;
            yield return ViewModel.City;
            yield return ViewModel.PhoneNumber;
            yield return ViewModel.HasInvoiceAddress;
            yield return ViewModel.InvoiceStreet;
            yield return ViewModel.InvoicePostcode;
            yield return ViewModel.InvoiceCity;
            yield return ViewModel.InvoicePhoneNumber;
            yield return ViewModel.InvoiceEmail;
            yield return ViewModel.AccountEmail;
        }

        #endregion

        #region Methods

        /// <summary>
        /// If the first call throws for any reason, one retry follows. If that also throws, the
        /// error is logged and hardwareId keeps its default null. The exception does not leave the
        /// constructor, and later steps then send a null id.
        /// </summary>
        void CreateHardwareId()
        {
            try
            {
                hardwareId = SecureHardwareIdManager.GetOrCreateHardwareId();
            }
            catch
            {
                try
                {
                    // If the first attempt throws, the hardware.id file under
                    // CommonApplicationData\GALRAVIO\<product name> is deleted and the id is
                    // requested once more.
                    var partnerDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALRAVIO", App.ProductName);
                    var hardwareIdFile = Path.Combine(partnerDataFolder, "hardware.id");

                    // The file is only deleted if it exists, so a missing file does not make this
                    // step throw before the retry.
                    if (File.Exists(hardwareIdFile)) File.Delete(hardwareIdFile);
                    hardwareId = SecureHardwareIdManager.GetOrCreateHardwareId();
                }
                catch (Exception ex)
                {
                    // Both the context line and the exception are logged, and nothing is rethrown.
                    Log.Write(LogEntrySeverity.Default, LogEntrySource.Default, LogEntryType.Exception, "Fehler beim Wiederherstellen der Hardware-ID:");
                    Log.Exception(LogEntrySeverity.Default, LogEntrySource.Default, ex);
                }
            }
        }

        #endregion
    }
}
