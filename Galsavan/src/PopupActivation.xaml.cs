/*
 * Lets a user order licence modules, validates the billing form and, on save, mails the order and
 * stores the resulting licence state in the UI configuration. The constructor pre-fills billing
 * fields for group practices from the practice creator's licence. The validation handler checks
 * one field key at a time against the view model. OnValidate normalises the licence and promo code
 * before saving. OnSave builds one of two mail templates (group practice or single), sends it,
 * then either creates server licences at once or clears the module flags until a manual check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Vidal.Entities;
using ZalvoVel.Extensions;
using ValbeRia.Entities;

namespace Galsavan
{
    public partial class PopupActivation : EditPopupBase
    {
        #region Properties



        public PopupActivationViewModel ViewModel { get; private set; }



        #endregion



        #region Constructor/Destructor



        /// <summary>
        /// ViewModel is assigned before InitializeComponent so it already exists while the controls
        /// are built; FillBillingData must come after InitializeComponent because it writes to the
        /// named controls created there.
        /// </summary>
        public PopupActivation()
        {
            ViewModel = new PopupActivationViewModel(this);

            InitializeComponent();

            FillBillingData();
        }



        #endregion



        #region Methods



        /// <summary>
        /// Copies the billing address of the user returned by GetUserForBillingAddress into the
        /// form, so a new member of a group practice starts with the practice's existing data; it
        /// does nothing for single practices or when no such user is found.
        /// </summary>
        private void FillBillingData()
        {
            if (!ViewModel.IsGroupPractice)
                return;

            var creator = ViewModel.GetUserForBillingAddress();
            if (creator == null)
                return;

            var creatorlicense = creator.UiConfig.License;

            // The practice name falls back in order: PracticeName if not null (an empty string is
            // kept, since ?? checks only for null), else GroupPracticeName if not empty, else
            // "FirstName LastName" if LastName is not empty, else empty; e.g. PracticeName null,
            // GroupPracticeName "", FirstName "A", LastName "B" gives "A B".
            txtPracticeName.Text = creatorlicense.PracticeName ?? (creatorlicense.GroupPracticeName.IsNullOrEmpty() ? (creatorlicense.LastName.IsNullOrEmpty() ? string.Empty : creatorlicense.FirstName + " " + creatorlicense.LastName) : creatorlicense.GroupPracticeName);
            txtStreet.Text = creatorlicense.Street;
            txtZipCode.Text = creatorlicense.ZipCode;
            txtCity.Text = creatorlicense.City;
            txtBillingEmailAddress.Text = creatorlicense.BillingEmail;
            txtPhoneNumber.Text = creatorlicense.Phone;
            cmBxPrimarySystem.Text = creatorlicense.SelectedPrimarySystemProduct;
        }


        /// <summary>
        /// Answers one validation key per call by setting e.ErrorMessage when the view-model value
        /// fails; within a key the checks run from mandatory to format, so only the first failure
        /// is reported, and most cases leave the message untouched when the value passes.
        /// </summary>
        private void PopupActivation_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "PracticeName":
                    if (!DataValidation.Mandatory(ViewModel.License.PracticeName))
                    {
                        e.ErrorMessage = "Name Praxis ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
                    }
                    break;

                case "Street":
                    if (!DataValidation.Mandatory(ViewModel.License.Street))
                    {
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                    }
                    break;

                // The "City" key covers the zip code and city together: a missing zip code is
                // reported first, then an invalid one, and only then a missing city.
                case "City":
                    if (!DataValidation.Mandatory(ViewModel.License.ZipCode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.ZipCode(ViewModel.License.ZipCode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                    }
                    else if (!DataValidation.Mandatory(ViewModel.License.City))
                    {
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                    }
                    break;

                // The billing email must be present, well-formed and pass the umlaut restriction;
                // each later check runs only if the earlier ones passed.
                case "BillingEmail":
                    if (!DataValidation.Mandatory(ViewModel.License.BillingEmail))
                    {
                        e.ErrorMessage = "E-Mail-Rechnungsadresse ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.EmailAddress(ViewModel.License.BillingEmail))
                    {
                        e.ErrorMessage = "E-Mail-Rechnungsadresse ist ungültig";
                    }
                    else if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.License.BillingEmail))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Rechnungsadresse.";
                    }
                    break;

                case "Phone":
                    if (!DataValidation.Mandatory(ViewModel.License.Phone))
                    {
                        e.ErrorMessage = "Telefonnummer ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.PhoneNumber(ViewModel.License.Phone))
                    {
                        e.ErrorMessage = "Telefonnummer ist ungültig";
                    }
                    break;

                case "PrimarySystemProduct":
                    if (!DataValidation.Mandatory(ViewModel.SelectedPrimarySystemProduct))
                    {
                        e.ErrorMessage = "Primärsystem ist ein Pflichtfeld";
                    }
                    break;

                // The required module pair depends on the profession; e.g. a doctor with only
                // ModuleDentist selected still gets the error, and a user who is neither doctor,
                // dentist nor psychotherapist always fails this key.
                case "License":
                    if (ViewModel.IsDoctor)
                        e.ErrorMessage = (ViewModel.License.ModuleBase || ViewModel.License.ModuleAdditionalDoctor) ? null : "Bitte wählen Sie eine Lizenz aus";
                    else if (ViewModel.IsDentist)
                        e.ErrorMessage = (ViewModel.License.ModuleDentist || ViewModel.License.ModuleDentistGroup) ? null : "Bitte wählen Sie eine Lizenz aus";
                    else if (ViewModel.IsPsychotherapist)
                        e.ErrorMessage = (ViewModel.License.ModulePsychotherapist || ViewModel.License.ModulePsychotherapistGroup) ? null : "Bitte wählen Sie eine Lizenz aus";
                    else
                        e.ErrorMessage = "Bitte wählen Sie eine Lizenz aus";
                    break;

                // Unlike most keys, this one sets the message to null explicitly when the terms
                // are accepted, clearing any earlier error.
                case "Tos":
                    e.ErrorMessage = ViewModel.TosAccepted ? null : "Bitte akzeptieren Sie die Allgemeinen Geschäftsbedingungen";
                    break;

                // A null promo code means none was entered and passes; only a non-null code is
                // checked with IsPromoCodeValid, whose normalised output is not needed here.
                case "PromoCode":
                    string validPromoCode;
                    if (ViewModel.PromoCode != null && !ViewModel.IsPromoCodeValid(ViewModel.PromoCode, out validPromoCode))
                    {
                        e.ErrorMessage = "Dieser Promo-Code ist ungültig.";
                    }
                    break;
                // Any key not handled above throws, so every validation key used by the form needs
                // a case here.
                default:
                    throw new ArgumentException("Validation key '" + e.Key + "' not found.");
            }
        }


        /// <summary>
        /// Runs before saving: focus goes to the first empty required field in form order, then the
        /// licence and promo code are normalised.
        /// </summary>
        protected override void OnValidate()
        {
            if (string.IsNullOrEmpty(txtPracticeName.Text))
            {
                txtPracticeName.Focus();
            }
            else if (string.IsNullOrEmpty(txtStreet.Text))
            {
                txtStreet.Focus();
            }
            else if (string.IsNullOrEmpty(txtZipCode.Text))
            {
                txtZipCode.Focus();
            }
            else if (string.IsNullOrEmpty(txtCity.Text))
            {
                txtCity.Focus();
            }
            else if (string.IsNullOrEmpty(txtBillingEmailAddress.Text))
            {
                txtBillingEmailAddress.Focus();
            }
            else if (string.IsNullOrEmpty(txtPhoneNumber.Text))
            {
                txtPhoneNumber.Focus();
            }
            else if (string.IsNullOrEmpty(cmBxPrimarySystem.Text))
            {
                cmBxPrimarySystem.Focus();
            }

            btnSave.Focus();

            ViewModel.License.Wellform();
            // The promo code is wellformed first so IsPromoCodeValid sees the cleaned string; when
            // it is valid, the code is replaced by the form IsPromoCodeValid returns through its
            // out parameter.
            ViewModel.PromoCode = Entity.WellformString(ViewModel.PromoCode, true);

            string validPromoCode;
            if (ViewModel.IsPromoCodeValid(ViewModel.PromoCode, out validPromoCode))
            {
                ViewModel.PromoCode = validPromoCode;
            }
        }


        /// <summary>
        /// Sends the order mail and, only if sending succeeds, updates licences and the stored UI
        /// configuration and closes the popup; on failure the popup stays open with an error
        /// dialog.
        /// </summary>
        protected override void OnSave()
        {
            var additionalRecipients = new string[0];

            var aliasList = Singletons.Session.UserManagementClient
                                                 .GetUsers();
            // True when any user in the list has an active licence; this later decides whether
            // modules are activated at once and is passed to both mail templates.
            var hasGroupPracticeUsers = aliasList != null ? aliasList.Any(u => u.UiConfig?.License?.IsActive == true) : false;

            // The first user with an active base or dentist module is taken as the group-practice
            // creator; its guid stays null if there is none.
            var groupPracticeCreator = aliasList.Where(u => u.UiConfig?.License?.IsModuleBaseActive == true || u.UiConfig?.License?.IsModuleDentistActive == true)
                                                .FirstOrDefault();
            var groupPracticeCreatorGuid = groupPracticeCreator?.VidalGuid;

            // ModuleHzv takes precedence over ModuleAdFree, and the ad-free recipient is added
            // only together with a base or additional-doctor module; with neither, the recipient
            // list stays empty.
            if (ViewModel.License.ModuleHzv)
            {
                additionalRecipients = new[] { VidalLicenseNames.GetDisplayName("data4doc_hzv", false) };
            }
            else if (ViewModel.License.ModuleAdFree)
            {
                if (ViewModel.License.ModuleBase || ViewModel.License.ModuleAdditionalDoctor)
                    additionalRecipients = new[] { VidalLicenseNames.GetDisplayName("data4doc_adfree", false) };
            }

            var modules       = VidalLicenseNames.GetLicenseName(ViewModel.License, false, true);
            var modules_text  = VidalLicenseNames.GetLicenseName(ViewModel.License, true, true);

            // The chosen primary system is copied into the licence here so it is part of the
            // licence that is copied into the configuration after a successful order.
            ViewModel.License.SelectedPrimarySystemProduct = ViewModel.SelectedPrimarySystemProduct;

            bool ok;
            if (ViewModel.IsGroupPractice)
            {
                // Maps each active user's VidalGuid to a text such as "module1, module2 [display
                // name]", listing the existing practice members and their modules for the
                // group-practice mail.
                var allPracticeGuids = new Dictionary<string, string>();
                var allExistingPracticeUsers = aliasList.Where(u => u.IsVidal && u.UiConfig?.License?.IsActive == true);
                foreach (var user in allExistingPracticeUsers)
                {
                    var user_modules = VidalLicenseNames.GetLicenseName(user.UiConfig?.License, true, false);
                    allPracticeGuids.Add(user.VidalGuid, string.Join(", ", user_modules) + " [" + user.DisplayNameWithTitle + "]");
                }

                var mailInfo = string.Empty;
                // The template generator fills mailInfo through ref, and that value is passed on
                // to MailTemplate together with the template.
                var template = GalsavanData.OrderServer.Templates.OrderMailGroupPracticeTemplate.GenerateMailTemplate(
                    ViewModel.License.PracticeName, 
                    ViewModel.License.Street, 
                    ViewModel.License.ZipCode, 
                    ViewModel.License.City, 
                    ViewModel.License.Email, 
                    ViewModel.License.BillingEmail, 
                    ViewModel.License.Phone,
                    ViewModel.SelectedPrimarySystemProduct,
                    Singletons.Session.Current.User.VidalGuid, 
                    groupPracticeCreatorGuid,
                    allPracticeGuids,
                    modules, 
                    additionalRecipients, 
                    ViewModel.PromoCode, 
                    hasGroupPracticeUsers, 
                    ViewModel.GroupPracticePreviousCostsItemization,
                    ViewModel.GroupPracticeNewCostsItemization,
                    ViewModel.GroupPracticeTotalCostsItemization,
                    ref mailInfo); 
                ok = GalsavanData.OrderServer.OrderServerClient.MailTemplate("data4doc: Bestellung", template, mailInfo);
            }
            else
            {
                var mailInfo = string.Empty;
                var template = GalsavanData.OrderServer.Templates.OrderMailTemplate.GenerateMailTemplate(
                    ViewModel.License.PracticeName, 
                    ViewModel.License.Street, 
                    ViewModel.License.ZipCode, 
                    ViewModel.License.City, 
                    ViewModel.License.Email, 
                    ViewModel.License.BillingEmail, 
                    ViewModel.License.Phone,
                    ViewModel.SelectedPrimarySystemProduct,
                    Singletons.Session.Current.User.VidalGuid, 
                    modules, 
                    additionalRecipients, 
                    ViewModel.PromoCode, 
                    hasGroupPracticeUsers,
                    ref mailInfo); 
                ok = GalsavanData.OrderServer.OrderServerClient.MailTemplate("data4doc: Bestellung", template, mailInfo);
            }



            if (ok)
            {
                bool licenseComplete = false;
                // Modules are activated at once when the practice already has active users or the
                // promo code grants instant access; otherwise the order waits for a manual check.
                if (hasGroupPracticeUsers || ViewModel.IsPromoCodeInstantAccess(ViewModel.PromoCode))
                {
                    licenseComplete = true;
                    // One server licence is created per selected module, each dated today with the
                    // same fixed expiry and carrying the promo code.
                    if (ViewModel.License.ModuleBase)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_base",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = ViewModel.PromoCode
                        });
                    if (ViewModel.License.ModuleAdditionalDoctor)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_additionaldoctor",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = ViewModel.PromoCode
                        });
                    if (ViewModel.License.ModuleDentist)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_dentist",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = ViewModel.PromoCode
                        });
                    if (ViewModel.License.ModuleDentistGroup)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_dentistgroup",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = ViewModel.PromoCode
                        });
                    if (ViewModel.License.ModulePsychotherapist)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_psychotherapist",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = ViewModel.PromoCode
                        });
                    if (ViewModel.License.ModulePsychotherapistGroup)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_psychotherapistgroup",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                            PromoCode = ViewModel.PromoCode
                        });
                    // The HZV and ad-free licences carry no promo code; as with the mail
                    // recipients, HZV excludes ad-free, and ad-free needs a base or
                    // additional-doctor module.
                    if (ViewModel.License.ModuleHzv)
                        Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                        {
                            Product = "data4doc_hzv",
                            CreatedDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 1, 1),
                        });
                    else if (ViewModel.License.ModuleAdFree)
                    {
                        if (ViewModel.License.ModuleBase || ViewModel.License.ModuleAdditionalDoctor)
                            Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense
                            {
                                Product = "data4doc_adfree",
                                CreatedDate = DateTime.Today,
                                ExpiryDate = new DateTime(2099, 1, 1)
                            });
                    }

                    Dialog.Information("Lizenzierung", "Ihre Bestellung wurde aufgegeben.\r\nDie gewählten Module stehen Ihnen ab sofort zur Verfügung.");
                }
                else
                {
                    // The order-info call is wrapped in Try, so a failure there does not stop the
                    // module flags from being cleared or the dialog from showing.
                    ZalvoVel.CSharp.Try(() => GalsavanData.OrderServer.OrderServerClient.OrderInfo(ViewModel.License.FirstName, ViewModel.License.LastName, ViewModel.License.Email));

                    // Clearing every module flag makes all module expiries null in the licence
                    // stored below, so nothing is usable until the order is confirmed.
                    ViewModel.License.ModuleBase = false;
                    ViewModel.License.ModuleDentist = false;
                    ViewModel.License.ModulePsychotherapist = false;
                    ViewModel.License.ModuleAdditionalDoctor = false;
                    ViewModel.License.ModuleDentistGroup = false;
                    ViewModel.License.ModulePsychotherapistGroup = false;
                    ViewModel.License.ModuleAdFree = false;
                    ViewModel.License.ModuleHzv = false;

                    Dialog.Information("Lizenzierung", "Vielen Dank für Ihre Bestellung.\r\n\r\nWir sind verpflichtet zu prüfen, ob die Bestellung von einer zur Verordnung berechtigten Person erfolgte,\r\ndaher wird die Rezeptfunktion erst nach Prüfung durch unsere Mitarbeiter freigeschaltet.\r\n\r\nSie erhalten eine separate E-Mail mit der Bestätigung Ihrer Freischaltung an die angegebene E-Mail-Adresse.");
                }

                // A new UiConfig copy of the current configuration receives a new UserLicense copy
                // in which each selected module gets the fixed expiry and each unselected module
                // null; in the pending case every expiry is therefore null.
                var newstate = new GalsavanData.Configuration.UiConfig(Config.ViewState.CurrentUiConfig);
                var newlicense = new GalsavanData.Configuration.UserLicense(ViewModel.License)
                {
                    ModuleBaseExpiry = ViewModel.License.ModuleBase ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModuleAdditionalDoctorExpiry = ViewModel.License.ModuleAdditionalDoctor ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModuleDentistExpiry = ViewModel.License.ModuleDentist ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModuleDentistGroupExpiry = ViewModel.License.ModuleDentistGroup ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModulePsychotherapistExpiry = ViewModel.License.ModulePsychotherapist ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModulePsychotherapistGroupExpiry = ViewModel.License.ModulePsychotherapistGroup ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModuleHzvExpiry = ViewModel.License.ModuleHzv ? new DateTime(2099, 1, 1) : (DateTime?)null,
                    ModuleAdFreeExpiry = ViewModel.License.ModuleAdFree ? new DateTime(2099, 1, 1) : (DateTime?)null,
                };
                newstate.License = newlicense;
                // LicenseWasOrdered is set after every successful send, while LicenseComplete is
                // true only on the instant-activation path.
                newstate.LicenseWasOrdered = true;
                newstate.LicenseComplete = licenseComplete;
                Config.ViewState.CurrentUiConfig = newstate;
                // Assigning CurrentUiConfig alone does not save it; UpdateUser then sends the
                // current user to the user-management client.
                Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, true, true, false, false);

                Close();
            }
            else
            {
                Dialog.Information("Lizenzierung", "Beim Bestellvorgang ist ein Fehler aufgetreten.");
            }
        }



        #endregion



        /// <summary>
        /// A licence checkbox change re-runs the "License" validation at once and recalculates the
        /// group-practice costs.
        /// </summary>
        private void CheckBox_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            valLicense.RaiseValidate();
            ViewModel.CalculateGroupPracticeNewCosts();
        }

        /// <summary>
        /// Other module checkboxes only affect the cost calculation, not the licence validation.
        /// </summary>
        private void ModuleCheckBox_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.CalculateGroupPracticeNewCosts();
        }
    }
}
