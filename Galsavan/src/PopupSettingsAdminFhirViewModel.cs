using ObnoNix.Models;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// The PVS (FHIR) connection settings as stored in the dictionary ("Fhir.*") and the FHIR
    /// options kept in the configuration. The popup writes them back in OnSave.
    /// </summary>
    public sealed class PopupSettingsAdminFhirViewModel : ViewModelBase
    {
        private string _Url;
        private bool _IsTls;
        private string _UserName;
        private string _Password;
        private bool _Logging;
        private bool _PrescriptionPdfBackground;
        private bool _DeleteBundleIfEmpty;
        private bool _QuickPrescriptionTransferDirectly;

        public PopupSettingsAdminFhir View { get; private set; }

        public string Url
        {
            get { return _Url; }
            set { Set(ref _Url, value); }
        }

        public bool IsTls
        {
            get { return _IsTls; }
            set { Set(ref _IsTls, value); }
        }

        public string UserName
        {
            get { return _UserName; }
            set { Set(ref _UserName, value); }
        }

        public string Password
        {
            get { return _Password; }
            set { Set(ref _Password, value); }
        }

        public bool Logging
        {
            get { return _Logging; }
            set { Set(ref _Logging, value); }
        }

        public bool PrescriptionPdfBackground
        {
            get { return _PrescriptionPdfBackground; }
            set { Set(ref _PrescriptionPdfBackground, value); }
        }

        public bool DeleteBundleIfEmpty
        {
            get { return _DeleteBundleIfEmpty; }
            set { Set(ref _DeleteBundleIfEmpty, value); }
        }

        public bool QuickPrescriptionTransferDirectly
        {
            get { return _QuickPrescriptionTransferDirectly; }
            set { Set(ref _QuickPrescriptionTransferDirectly, value); }
        }

        public PopupSettingsAdminFhirViewModel(PopupSettingsAdminFhir view)
        {
            View = view;

            // Values are read once when the popup opens, so later changes in the dictionary are
            // not picked up. These key names must match the ones OnSave writes.
            Url = Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.BaseUrl");
            // The dictionary stores text, so the flag is converted here rather than bound
            // directly.
            IsTls = Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.IsTls").ToBooleanOrDefault();
            UserName = Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.UserName");
            // The password lives under the "Fhir.Auth" key. Keep this key in step with the save
            // side.
            Password = Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.Auth");

            // These four come from the local configuration, not from the dictionary, so they are
            // read and written apart from the four values above.
            Logging = Config.Logging.Fhir;
            PrescriptionPdfBackground = Config.Printer.PrescriptionPdfBackground;
            DeleteBundleIfEmpty = Config.Database.FhirDeleteBundleIfEmpty;
            QuickPrescriptionTransferDirectly = Config.App.QuickPrescriptionTransferDirectly;
        }
    }
}
