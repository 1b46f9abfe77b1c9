/*
 * Edits the URL, system OID and secret for a service identified by the haevg keys. On construction
 * it reads the server installation's service.conf, if present, and prefers its values; for any
 * value missing there it falls back to the user-management dictionary. Each field setter
 * revalidates the view and recomputes two flags: IsRequiredField and ShowConnectionTest. The test
 * command validates the form, then calls the data service asynchronously behind a busy indicator
 * and reports success or failure in a dialog.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoNix.Models;
using GalsavanData.Update;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;

namespace Galsavan
{
    public sealed class PopupSettingsAdminHaevgViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// These keys serve both as line prefixes in service.conf and as user-management dictionary
        /// names.
        /// </summary>
        public const string HaevgUrlKey = "haevg.url";
        public const string HaevgSystemOidKey = "haevg.systemOid";
        public const string HaevgSecretKey = "haevg.secret";
        private bool _IsRequiredField;
        private bool _ShowConnectionTest;
        /// <summary>
        /// Values read from service.conf at construction, null when the file or key is absent. They
        /// are the reference that SetShowConnectionTest compares the edited fields against.
        /// </summary>
        private string ServiceConfUrl;
        private string ServiceConfSystemOid;
        private string ServiceConfSecret;

        private string _Url;
        private string _SystemOid;
        private string _Secret;
        #endregion

        #region Properties

        public Command TestConnectionCommand => RegisterCommand(() => new Command(TestConnectionCommand_Execute));

        public PopupSettingsAdminHaevg View { get; private set; }

        public string Url
        {
            get { return _Url; }
            set
            {
                Set(ref _Url, value);
                // View must already be assigned, which the constructor does before the first field
                // is set, or these setter calls would fail.
                View.CheckValidation();
                SetShowConnectionTest();
            }
        }

        public string SystemOid
        {
            get { return _SystemOid; }
            set
            {
                Set(ref _SystemOid, value);
                View.CheckValidation();
                SetShowConnectionTest();
            }
        }

        public string Secret
        {
            get { return _Secret; }
            set
            {
                Set(ref _Secret, value);
                View.CheckValidation();
                SetShowConnectionTest();
            }
        }

        /// <summary>
        /// Validierung Popup steuert mit hilfe dieser verknüpften Eigenschaft, ob ein Feld (URI, system oid) verpflichtend eingegeben werden muss (auch wenn es Pflich-feld ist).
        /// </summary>
        public bool IsRequiredField
        {
            get { return _IsRequiredField; }
            set
            {
                Set(ref _IsRequiredField, value);
            }
        }

        public string ProPath => GalsavanUpdate.GetInstallationPath(GalsavanUpdateSystem.Server, Singletons.Session.DataServiceClient.ProServiceName);

        /// <summary>
        /// True only when both URL and OID are null or empty; the secret is not considered.
        /// </summary>
        public bool ShowMessage => Url.IsNullOrEmpty() && SystemOid.IsNullOrEmpty();

        public bool ShowConnectionTest
        {
            get => _ShowConnectionTest;
            set { Set(ref _ShowConnectionTest, value); }
        }
        #endregion

        #region Constructors

        public PopupSettingsAdminHaevgViewModel(PopupSettingsAdminHaevg view)
        {
            View = view;

            // A null path means the installation path is unknown or service.conf does not exist
            // there, and the dictionary is used for every value.
            string configPath = GetServiceConfPath();
            if (!configPath.IsNullOrEmpty())
            {
                var serviceConfText = System.IO.File.ReadAllLines(configPath).ToList();

                ServiceConfUrl = GetDataByKeyInConfContentChanged(HaevgUrlKey, serviceConfText)?.Replace("\\:", ":");
                ServiceConfSystemOid = GetDataByKeyInConfContentChanged(HaevgSystemOidKey, serviceConfText);
                ServiceConfSecret = GetDataByKeyInConfContentChanged(HaevgSecretKey, serviceConfText);
            }

            // Each value falls back on its own, so service.conf may supply the URL while the
            // dictionary supplies the secret. Each assignment runs its setter, which revalidates
            // the view and recomputes the flags.
            Url = ServiceConfUrl.IsNullOrEmpty() ? Singletons.Session.UserManagementClient.GetDictionaryValue(HaevgUrlKey) : ServiceConfUrl;
            SystemOid = ServiceConfSystemOid.IsNullOrEmpty() ? Singletons.Session.UserManagementClient.GetDictionaryValue(HaevgSystemOidKey) : ServiceConfSystemOid;
            Secret = ServiceConfSecret.IsNullOrEmpty() ? Singletons.Session.UserManagementClient.GetDictionaryValue(HaevgSecretKey) : ServiceConfSecret;
        }
        #endregion

        #region Public methods
        public string GetServiceConfPath()
        {
            if (ProPath is null || !System.IO.File.Exists(System.IO.Path.Combine(ProPath, "service.conf")))
                return null;

            return System.IO.Path.Combine(ProPath, "service.conf");
        }
        #endregion

        #region Private methods
        private string GetDataByKeyInConfContentChanged(string haevgKey, List<string> serviceConfContent)
        {
            string result = null;
            // Matching is a case-insensitive prefix test on the whole line, and the first matching
            // line wins; null is returned when no line matches.
            int lineIndex = serviceConfContent.FindIndex(s => s.ToLower().StartsWith(haevgKey.ToLower()));

            if (lineIndex > -1)
            {
                string[] keyValue = serviceConfContent[lineIndex].Split('=');
                // Only a line with exactly one '=' yields a value, and the value is not trimmed.
                // For example, "haevg.url = x" gives " x", and a value that contains '=' gives
                // null.
                if (keyValue.Length == 2)
                    result = keyValue[1];
            }
            return result;
        }
        #endregion

        #region Command related
        private void TestConnectionCommand_Execute()
        {
            // An invalid form does nothing; no request is sent.
            if (View.RaiseValidate())
            {
                Async.Create(() => Singletons.Session.DataServiceClient.HaevgTestConnection())
                    .BusyIndicator(View)
                    .Run(result =>
                    {
                        if (result)
                        {
                            Dialog.Information("Verbindung", "Die Verbindung war erfolgreich.");
                        }
                        else
                        {
                            Dialog.Warning("Verbindung", "Die Verbindung ist fehlgeschlagen.");
                        }
                    });
            }
        }
        #endregion

        #region Other
        private void SetShowConnectionTest()
        {
            // Example: a URL of only spaces leaves IsRequiredField false, because this uses
            // whitespace checks while ShowMessage uses empty checks.
            IsRequiredField = !Url.IsNullOrWhiteSpace() || !SystemOid.IsNullOrWhiteSpace();
            
            // Example: service.conf has a URL and an OID, and the user edits only the secret. The
            // secret then no longer equals ServiceConfSecret, so the test stays hidden until the
            // value is restored.
            ShowConnectionTest = !ServiceConfUrl.IsNullOrEmpty() && !ServiceConfSystemOid.IsNullOrEmpty()
                                && ServiceConfUrl == Url && ServiceConfSystemOid == SystemOid && ServiceConfSecret == Secret;
        }
        #endregion
    }
}
