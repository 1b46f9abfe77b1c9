/*
 * Edits FHIR connection settings (base URL, TLS flag, user name, password) together with some
 * logging, printing, database and app options. The password lives in a PasswordBox, so it is
 * copied between the box and the view model by hand rather than bound. The validation handler
 * checks the URL, user name and password keys. OnSave writes the connection values to the
 * session's user-management dictionary and the other options to Config, then closes. OnGetState
 * yields only the four connection values.
 */
using System;
using System.Collections;
using System.Windows;
using ZalvoVel.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class PopupSettingsAdminFhir : EditPopupBase
    {
        public PopupSettingsAdminFhirViewModel ViewModel { get; private set; }

        public string Password
        {
            get { return txtPassword.Password; }
            set { txtPassword.Password = value; }
        }

        public PopupSettingsAdminFhir()
        {
            ViewModel = new PopupSettingsAdminFhirViewModel(this);

            InitializeComponent();

            // This has to come after InitializeComponent, because txtPassword exists only from
            // then on.
            Password = ViewModel.Password;
        }

        /// <summary>
        /// Keeps ViewModel.Password in step with the box on every change, so OnSave and OnGetState
        /// see the current text.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = Password;
        }

        /// <summary>
        /// An empty URL passes, and only a non-empty one is checked for format. User name and
        /// password are required only when IsTls is true. Any other key throws, so each validated
        /// property needs a case here.
        /// </summary>
        private void PopupSettingsAdminFhir_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case nameof(ViewModel.Url):
                    if (DataValidation.Mandatory(ViewModel.Url) && !DataValidation.Url(ViewModel.Url))
                        e.ErrorMessage = "Url ist ungültig";
                    break;

                case nameof(ViewModel.UserName):
                    if (ViewModel.IsTls && !DataValidation.Mandatory(ViewModel.UserName))
                        e.ErrorMessage = "Benutzername ist ein Pflichtfeld";
                    break;

                case nameof(ViewModel.Password):
                    // This reads the password from the box itself, not from the view model.
                    if (ViewModel.IsTls && !DataValidation.Mandatory(Password))
                        e.ErrorMessage = "Bitte geben Sie ein Passwort ein";
                    break;

                default:
                    throw new ArgumentException("Validation key '" + e.Key + "' not found.");
            }
        }

        protected override void OnValidate()
        {
            if (string.IsNullOrEmpty(txtUrl.Text))
                txtUrl.Focus();

            else if (string.IsNullOrEmpty(txtUserName.Text))
                txtUserName.Focus();

            else if (string.IsNullOrEmpty(txtPassword.Password))
                txtPassword.Focus();

            btnSave.Focus();

            // The null-conditional keeps a null URL or user name null instead of throwing.
            ViewModel.Url = ViewModel.Url?.Trim();
            ViewModel.UserName = ViewModel.UserName?.Trim();
        }

        protected override void OnSave()
        {
            // An empty URL is stored as null. The TLS flag is written as an invariant-culture
            // string. User name and password are stored only when TLS is on and are written as
            // null otherwise.
            Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.BaseUrl", ViewModel.Url == "" ? null : ViewModel.Url);
            Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.IsTls", ViewModel.IsTls.ToStringInvariant());
            Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.UserName", ViewModel.IsTls ? ViewModel.UserName : null);
            Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.Auth", ViewModel.IsTls ? ViewModel.Password : null);

            // The flag goes both to the stored config and to the running Log switch.
            Config.Logging.Fhir = ViewModel.Logging;
            Log.LogFhir = ViewModel.Logging;

            Config.Printer.PrescriptionPdfBackground = ViewModel.PrescriptionPdfBackground;
            Config.Database.FhirDeleteBundleIfEmpty = ViewModel.DeleteBundleIfEmpty;

            Config.App.QuickPrescriptionTransferDirectly = ViewModel.QuickPrescriptionTransferDirectly;

            Close();
        }

        /// <summary>
        /// The state is the connection values in a fixed order: URL, TLS, user name, password.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            yield return ViewModel.Url;
            yield return ViewModel.IsTls;
            yield return ViewModel.UserName;
            yield return ViewModel.Password;
        }
    }
}
