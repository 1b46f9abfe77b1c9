/*
 * Edits a facility's address, contact and invoice data together with its account systems through
 * PopupFacilitySettingsViewModel. The constructor builds the view model, initializes the XAML and
 * only then loads data. The Validate handler gives one German error message per field key,
 * OnValidate moves focus to the first empty required text box, OnSave hands off to the view model,
 * and OnGetState supplies the values the base class uses for its checksum. Invoice fields are
 * checked only when HasInvoiceAddress is set.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

using GalsavanData.Care.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for managing facility settings and account systems.
    /// </summary>
    public partial class PopupFacilitySettings : EditPopupBase
    {
        /// <summary>
        /// Holds the facility id given to the constructor; the same value is also passed to the
        /// view model.
        /// </summary>
        private string _facilityId;

        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupFacilitySettingsViewModel ViewModel { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PopupFacilitySettings(string facilityId)
        {
            this._facilityId = facilityId;
            this.ViewModel = new PopupFacilitySettingsViewModel(this, facilityId);
            this.InitializeComponent();
            // Loading starts only once both the view model and the XAML components exist.
            this.ViewModel.LoadData();
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        private void PopupFacilitySettings_Validate(object sender, ValidationEventArgs e)
        {
            // Each case stops at its first failing check, so a field shows one message at a time;
            // keys without a case leave ErrorMessage unchanged.
            switch (e.Key)
            {
                case "Name":
                    if (!DataValidation.Mandatory(this.ViewModel.Facility.Name))
                    {
                        e.ErrorMessage = "Name der Einrichtung ist ein Pflichtfeld, da es für die Rechnungserstellung benötigt wird";
                        return;
                    }
                    break;

                case "Street":
                    if (!DataValidation.Mandatory(this.ViewModel.Facility.Street))
                    {
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                        return;
                    }
                    break;

                // The City key covers the postcode and city together: it checks that the postcode
                // is present, then its format via ZipCode, then the city. For example, an empty
                // postcode gets the mandatory message and never reaches the format check.
                case "City":
                    if (!DataValidation.Mandatory(this.ViewModel.Facility.Postcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                        return;
                    }

                    if (!DataValidation.ZipCode(this.ViewModel.Facility.Postcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                        return;
                    }

                    if (!DataValidation.Mandatory(this.ViewModel.Facility.City))
                    {
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                        return;
                    }
                    break;

                // Three checks run in order (presence, address format, then the umlaut
                // restriction), so a blank address only ever gets the mandatory message.
                case "Email":
                    if (!DataValidation.Mandatory(this.ViewModel.Facility.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                        return;
                    }

                    if (!DataValidation.EmailAddress(this.ViewModel.Facility.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                        return;
                    }

                    // VidalEmailUmlautRestriction is reached only for an address that has already
                    // passed the format check.
                    if (!DataValidation.VidalEmailUmlautRestriction(this.ViewModel.Facility.Email))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                        return;
                    }
                    break;

                // Invoice keys always pass while HasInvoiceAddress is false, whatever the invoice
                // fields hold; when it is true they apply the same rules and messages as the main
                // address.
                case "InvoiceStreet":
                    if (this.ViewModel.Facility.HasInvoiceAddress &&
                        !DataValidation.Mandatory(this.ViewModel.Facility.InvoiceStreet))
                    {
                        e.ErrorMessage = "Straße ist ein Pflichtfeld";
                        return;
                    }
                    break;

                case "InvoiceCity":
                    if (this.ViewModel.Facility.HasInvoiceAddress &&
                        !DataValidation.Mandatory(this.ViewModel.Facility.InvoicePostcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                        return;
                    }

                    if (this.ViewModel.Facility.HasInvoiceAddress &&
                        !DataValidation.ZipCode(this.ViewModel.Facility.InvoicePostcode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                        return;
                    }

                    if (this.ViewModel.Facility.HasInvoiceAddress &&
                        !DataValidation.Mandatory(this.ViewModel.Facility.InvoiceCity))
                    {
                        e.ErrorMessage = "Stadt ist ein Pflichtfeld";
                        return;
                    }
                    break;

                // Same three-step order as Email, with each step gated by HasInvoiceAddress.
                case "InvoiceEmail":
                    if (this.ViewModel.Facility.HasInvoiceAddress && !DataValidation.Mandatory(this.ViewModel.Facility.InvoiceEmail))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
                        return;
                    }

                    if (this.ViewModel.Facility.HasInvoiceAddress && !DataValidation.EmailAddress(this.ViewModel.Facility.InvoiceEmail))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                        return;
                    }

                    if (this.ViewModel.Facility.HasInvoiceAddress && !DataValidation.VidalEmailUmlautRestriction(this.ViewModel.Facility.InvoiceEmail))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                    }
                    break;
            }
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        protected override void OnValidate()
        {
            // Read once, so all invoice checks below use the same flag value.
            var hasInvoiceAddress = this.ViewModel.Facility.HasInvoiceAddress;

            // The checks follow the form's top-to-bottom order and stop at the first empty box, so
            // focus lands on the topmost missing field; this method sets no message itself and
            // only looks at the text boxes' text.
            if (StringExtensions.IsNullOrEmpty(this.txtName.Text))
            {
                this.txtName.Focus();
                return;
            }

            if (StringExtensions.IsNullOrEmpty(this.txtStreet.Text))
            {
                this.txtStreet.Focus();
                return;
            }

            // The zip code box is checked before the city box, the same order the City validation
            // key uses.
            if (StringExtensions.IsNullOrEmpty(this.txtZipCode.Text))
            {
                this.txtZipCode.Focus();
                return;
            }

            if (StringExtensions.IsNullOrEmpty(this.txtCity.Text))
            {
                this.txtCity.Focus();
                return;
            }

            if (StringExtensions.IsNullOrEmpty(this.txtEmail.Text))
            {
                this.txtEmail.Focus();
                return;
            }

            // Invoice boxes count as required only when the facility has a separate invoice
            // address.
            if (hasInvoiceAddress && StringExtensions.IsNullOrEmpty(this.txtInvoiceStreet.Text))
            {
                this.txtInvoiceStreet.Focus();
                return;
            }

            if (hasInvoiceAddress && StringExtensions.IsNullOrEmpty(this.txtInvoiceZipCode.Text))
            {
                this.txtInvoiceZipCode.Focus();
                return;
            }

            if (hasInvoiceAddress && StringExtensions.IsNullOrEmpty(this.txtInvoiceCity.Text))
            {
                this.txtInvoiceCity.Focus();
                return;
            }

            if (hasInvoiceAddress && StringExtensions.IsNullOrEmpty(this.txtInvoiceEmail.Text))
            {
                this.txtInvoiceEmail.Focus();
                return;
            }
        }

        /// <summary>
        /// Event handler for Save popup base event.
        /// </summary>
        protected override void OnSave()
        {
            // Saving is delegated entirely to the view model's Save.
            this.ViewModel.Save();
        }

        /// <summary>
        /// When requested dump all form values to calculate checksum.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            // Facility fields are yielded in a fixed order, so editing any listed field changes
            // the checksum; when Facility or AccountSystems is null, that part yields nothing.
            if (this.ViewModel.Facility != null)
            {
                yield return this.ViewModel.Facility.Name;
                yield return this.ViewModel.Facility.Street;
                yield return this.ViewModel.Facility.Postcode;
                yield return this.ViewModel.Facility.City;
                yield return this.ViewModel.Facility.Email;
                yield return this.ViewModel.Facility.PhoneNumber;
                yield return this.ViewModel.Facility.HasInvoiceAddress;
                yield return this.ViewModel.Facility.InvoiceStreet;
                yield return this.ViewModel.Facility.InvoicePostcode;
                yield return this.ViewModel.Facility.InvoiceCity;
                yield return this.ViewModel.Facility.InvoiceEmail;
                yield return this.ViewModel.Facility.InvoicePhoneNumber;
                yield return this.ViewModel.Facility.PartnerId;
            }

            // Each account system contributes Id, Name, SystemId and UserCount, so adding,
            // removing, reordering or editing a system changes the yielded sequence.
            if (this.ViewModel.AccountSystems != null)
            {
                foreach (var system in this.ViewModel.AccountSystems)
                {
                    yield return system.Id;
                    yield return system.Name;
                    yield return system.SystemId;
                    yield return system.UserCount;
                }
            }
        }
    }
}
