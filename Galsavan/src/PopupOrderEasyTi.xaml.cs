/*
 * Collects a practice's address and contact data on the view model's License, checks each field by
 * validation key, and on save sends an order mail built from one of two templates. ViewModel is
 * created in the constructor and shared by all handlers: PopupActivation_Validate reads License
 * and TosAccepted, OnValidate moves focus and calls Wellform on the license, and OnSave reads
 * License, User and TosAccepted to build the mail. The popup closes only when the order server
 * client reports that the mail was sent.
 */
using System;
using System.Reflection.Emit;
using GalsavanData;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using ZalvoVel.UI;
using ValbeRia;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupOrderEasyTi.xaml
    /// </summary>
    public partial class PopupOrderEasyTi : EditPopupBase
    {
        #region Constructor

        /// <summary>
        /// Gets the view model.
        /// </summary>
        public PopupOrderEasyTiViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PopupOrderEasyTi" /> class.
        /// </summary>
        public PopupOrderEasyTi()
        {
            // Set view model
            ViewModel = new PopupOrderEasyTiViewModel(this);

            // ViewModel is assigned before InitializeComponent, so it is already non-null when the
            // components are set up and whenever the validation and save handlers later read it.
            InitializeComponent();
        }

        #endregion

        #region Events

        /// <summary>
        /// Each key runs one check against the license data and sets ErrorMessage only on failure.
        /// An unknown key throws ArgumentException, so every validation key used by this popup must
        /// have a case here.
        /// </summary>
        private void PopupActivation_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "PracticeName":
                    // A false result from Mandatory counts as a missing value. The message says
                    // the practice name is needed for invoicing.
                    if (DataValidation.Mandatory(ViewModel.License.PracticeName) == false)
                        e.ErrorMessage = "Name Praxis ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
                    break;
                case "Street":
                    if (DataValidation.Mandatory(ViewModel.License.Street) == false)
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                    break;
                // The "City" key covers both the zip code and the city, checked in order, and only
                // the first failure is reported. For example, with an empty zip code and an empty
                // city the user sees only the zip code message; the city is checked only once the
                // zip code passes both its checks.
                case "City":
                    if (DataValidation.Mandatory(ViewModel.License.ZipCode) == false)
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                    else if (DataValidation.ZipCode(ViewModel.License.ZipCode) == false)
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                    else if (DataValidation.Mandatory(ViewModel.License.City) == false)
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                    break;
                // The address is checked for presence, then format, then the umlaut restriction,
                // so an address that fails several checks shows only the first message.
                // BillingEmail is passed to the mail templates but has no validation key here.
                case "Email":
                    if (DataValidation.Mandatory(ViewModel.License.Email) == false)
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                    else if (DataValidation.EmailAddress(ViewModel.License.Email) == false)
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                    else if (DataValidation.VidalEmailUmlautRestriction(ViewModel.License.Email) == false)
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                    break;
                case "Phone":
                    if (DataValidation.Mandatory(ViewModel.License.Phone) == false)
                        e.ErrorMessage = "Telefonnummer ist ein Pflichtfeld";
                    else if (DataValidation.PhoneNumber(ViewModel.License.Phone) == false)
                        e.ErrorMessage = "Telefonnummer ist ungültig";
                    break;
                // Unlike the other cases, this one assigns null explicitly when the terms are
                // accepted.
                case "Tos":
                    e.ErrorMessage = ViewModel.TosAccepted ? null : "Bitte akzeptieren Sie die Allgemeinen Geschäftsbedingungen";
                    break;
                default:
                    throw new ArgumentException("Validation key '" + e.Key + "' not found.");
            }
        }

        /// <see cref="PopupBase.OnValidate" />
        protected override void OnValidate()
        {
            // Focus handling and Wellform run only when the view model reports an existing user
            // license; otherwise OnValidate does nothing.
            if (ViewModel.ExistsUserLicense)
            {
                // Focus the first control that still needs a user input
                if (string.IsNullOrEmpty(txtPracticeName.Text))
                    txtPracticeName.Focus();
                else if (string.IsNullOrEmpty(txtStreet.Text))
                    txtStreet.Focus();
                else if (string.IsNullOrEmpty(txtZipCode.Text))
                    txtZipCode.Focus();
                else if (string.IsNullOrEmpty(txtCity.Text))
                    txtCity.Focus();
                else if (string.IsNullOrEmpty(txtEmailAddress.Text))
                    txtEmailAddress.Focus();
                else if (string.IsNullOrEmpty(txtPhoneNumber.Text))
                    txtPhoneNumber.Focus();
                // Fallback. Give the save button focus
                else
                    btnSave.Focus();

                // Wellform is called after focus has been placed, whichever control received it.
                ViewModel.License.Wellform();
            }
        }
        #endregion

        #region Control actions

        /// <summary>
        /// Executes when save button has been clicked.
        /// </summary>
        protected override void OnSave()
        {
            // Stays false unless MailTemplate returns true, so any unsuccessful send leads to the
            // error dialog.
            bool mailSend = false;

            // Group practices use the group template and other practices use the standard one.
            // Both receive the same arguments, including the user's VidalGuid and the terms flag,
            // and both mails are sent with the same subject.
            if (ViewModel.IsGroupPractice)
            {
                string orderedAt = OrderEasyTiMailGroupPracticeTemplate.GenerateMailTemplate(ViewModel.License.PracticeName,
                                                                                    ViewModel.License.Street,
                                                                                    ViewModel.License.ZipCode,
                                                                                    ViewModel.License.City,
                                                                                    ViewModel.License.Email,
                                                                                    ViewModel.License.BillingEmail,
                                                                                    ViewModel.License.Phone,
                                                                                    ViewModel.User.VidalGuid,
                                                                                    ViewModel.TosAccepted);

                mailSend = OrderServerClient.MailTemplate("solnorex: easy TI Bestellung", orderedAt);
            }
            else
            {
                string orderedAt = OrderEasyTiMailTemplate.GenerateMailTemplate(ViewModel.License.PracticeName,
                                                                                    ViewModel.License.Street,
                                                                                    ViewModel.License.ZipCode,
                                                                                    ViewModel.License.City,
                                                                                    ViewModel.License.Email,
                                                                                    ViewModel.License.BillingEmail,
                                                                                    ViewModel.License.Phone,
                                                                                    ViewModel.User.VidalGuid,
                                                                                    ViewModel.TosAccepted);

                mailSend = OrderServerClient.MailTemplate("solnorex: easy TI Bestellung", orderedAt);
            }

            // On success the thank-you dialog is shown before the popup closes. On failure Close
            // is not called, so the popup stays open with its entered data.
            if (mailSend)
            {
                Dialog.Information("easyTI Bestellung", "Vielen Dank für die Bestellung, ein Support Mitarbeiter wird sich bei Ihnen melden.");
                Close();
            }
            else
                Dialog.Information("easyTI Bestellung", "Beim Bestellvorgang ist ein Fehler aufgetreten.");
        }

        #endregion
    }
}
