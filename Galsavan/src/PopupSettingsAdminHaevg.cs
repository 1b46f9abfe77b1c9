/*
 * Edits three settings (a URL, a system OID and a secret) in a popup and validates them as a
 * group. On save it stores them as user dictionary values and mirrors them into a key=value
 * service configuration file. When that file actually changes, it restarts the data service
 * through an elevated cmd.exe and waits on a background task for the service to come back online.
 * It then either closes the popup or shows a warning. The hzvSettingsError field carries
 * ApplyHzvSettings' failure text back to OnSave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using GalsavanData;
using GalsavanData.DataService;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.Threading;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class PopupSettingsAdminHaevg : EditPopupBase
    {
        public PopupSettingsAdminHaevgViewModel ViewModel { get; private set; }

        private string hzvSettingsError;

        public PopupSettingsAdminHaevg()
        {
            // The view model is created before InitializeComponent, so it is already set when the
            // markup is loaded.
            ViewModel = new PopupSettingsAdminHaevgViewModel(this);
            InitializeComponent();
        }

        public void CheckValidation()
        {
            // The null-conditional calls cover the case where the named field controls have not
            // been assigned.
            fsiUrl?.RaiseValidate();
            fsiSystemOid?.RaiseValidate();
        }

        public void PopupSettingsAdminHaevg_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "Url":
                    // If all three fields are blank, the group is valid, so the settings can be
                    // cleared entirely. If any one is filled, every field becomes mandatory and
                    // the URL must also pass the URL format check.
                    if (!ViewModel.Url.IsNullOrWhiteSpace() || !ViewModel.SystemOid.IsNullOrWhiteSpace() || !ViewModel.Secret.IsNullOrWhiteSpace())
                    {
                        if (!DataValidation.Mandatory(ViewModel.Url))
                        {
                            e.ErrorMessage = "Url ist ein Pflichtfeld";
                            break;
                        }
                        if (!DataValidation.Url(ViewModel.Url))
                        {
                            e.ErrorMessage = "Url ist ungültig";
                            break;
                        }
                    }
                    else
                    {
                        e.ErrorMessage = null;
                    }                    
                    break;
                case "SystemOid":
                    if (!ViewModel.Url.IsNullOrWhiteSpace() || !ViewModel.SystemOid.IsNullOrWhiteSpace() || !ViewModel.Secret.IsNullOrWhiteSpace())
                    {
                        if (!DataValidation.Mandatory(ViewModel.SystemOid))
                        {
                            e.ErrorMessage = "SystemOid ist ein Pflichtfeld";
                            break;
                        }
                    }
                    else
                    {
                        e.ErrorMessage = null;
                    }                                  
                    break;
                case "Secret":
                    if (!ViewModel.Url.IsNullOrWhiteSpace() || !ViewModel.SystemOid.IsNullOrWhiteSpace() || !ViewModel.Secret.IsNullOrWhiteSpace())
                    {
                        if (!DataValidation.Mandatory(ViewModel.Secret))
                        {
                            e.ErrorMessage = "Secret ist ein Pflichtfeld";
                            break;
                        }
                    }
                    else
                    {
                        e.ErrorMessage = null;
                    }                    
                    
                    break;
                default:
                    // Only the three keys above are expected, so any other key means a field is
                    // wired to this handler by mistake.
                    throw new ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }

        protected override void OnValidate()
        {
            btnSave.Focus(); // set focus to other element to prevent force focus return when viewmodel properties are updated
            
            // Trimming here means that values padded only with whitespace become empty and fall
            // under the all-blank rule above.
            ViewModel.Url = ViewModel.Url?.Trim();
            ViewModel.SystemOid = ViewModel.SystemOid?.Trim();
            ViewModel.Secret = ViewModel.Secret?.Trim();
        }

        protected override async void OnSave()
        {
            // Blank values are stored as null rather than as empty strings.
            var url = string.IsNullOrWhiteSpace(ViewModel.Url) ? null : ViewModel.Url;
            var systemOid = string.IsNullOrWhiteSpace(ViewModel.SystemOid) ? null : ViewModel.SystemOid;
            var secret = string.IsNullOrWhiteSpace(ViewModel.Secret) ? null : ViewModel.Secret;

            Singletons.Session.UserManagementClient.SetDictionaryValue("haevg.url", url);
            Singletons.Session.UserManagementClient.SetDictionaryValue("haevg.systemOid", systemOid);
            Singletons.Session.UserManagementClient.SetDictionaryValue("haevg.secret", secret);            

            var result = string.Empty;
            bool hasError = false;
            bool processShouldBeRestarted = false;

            string proServiceName = Singletons.Session.DataServiceClient.ProServiceName;

            IsBusy = true;
            try
            {
                processShouldBeRestarted = ApplyHzvSettings();
                // Keeps the empty string when ApplyHzvSettings reported no error, because an empty
                // result later means success and closes the popup.
                result = hzvSettingsError ?? result;

                if (processShouldBeRestarted)
                {
                    // Quotes, &, |, <, >, ^, % and parentheses are removed from the service name
                    // before it is placed inside the cmd.exe command line.
                    string safeServiceName = StripShellMetacharacters(proServiceName);

                    // "&" runs net start after net stop whatever the stop's outcome. The "runas"
                    // verb asks for elevation, and it works only with UseShellExecute set to true.
                    // Process.Start does not wait for the restart, which is why readiness is
                    // polled afterwards.
                    ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", $"/c \"net stop {safeServiceName} & net start {safeServiceName}\"")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    Process.Start(psi);
                }
            }
            catch (System.ComponentModel.Win32Exception w32e)
            {
                hasError = true;

                if (w32e.NativeErrorCode == 1223) // The operation was canceled by the user.
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Engine, LogEntryType.NotSet, $"Administrator permissions were not granted. MMI Pharmindex Pro service cannot be restarted.");
                    Dialog.Error($"Administratorberechtigungen wurden nicht erteilt. MMI Pharmindex Pro Dienst kann nicht neugestartet werden. Ihre gespeicherten Daten wirken erst nach einem Neustart des Dienstes!");

                    // The finally block still runs after this return. Because hasError is true, it
                    // calls DisplayErrorIfNotReady with the current result, which closes the popup
                    // if no configuration error was recorded.
                    return;
                }
                else
                {
                    result = w32e.Message;
                }
            }
            catch (Exception ex)
            {
                hasError = true;
                result = ex.Message;
            }
            finally
            {
                if (!hasError && processShouldBeRestarted)
                {
                    // The readiness poll can take up to two minutes, so it runs off the UI thread.
                    // Its outcome is marshalled back through the dispatcher, because
                    // DisplayErrorIfNotReady may close the window.
                    await Task.Run(() =>
                    {
                        result = CheckIsMMIServiceReady(result);

                        Application.Current.Dispatcher.Invoke(() => this.DisplayErrorIfNotReady(result));
                    });
                }
                else
                {
                    this.DisplayErrorIfNotReady(result);
                }                
            }
        }

        private static string StripShellMetacharacters(string value)
        {
            // Keeps every character that does not appear in the listed set. For example, "Svc&x"
            // becomes "Svcx". A null input gives an empty string.
            return new string((value ?? string.Empty).Where(ch => "\"&|<>^%()".IndexOf(ch) < 0).ToArray());
        }

        private void DisplayErrorIfNotReady(string result)
        {
            // An empty or null result counts as success and closes the popup with true. On error,
            // IsBusy is cleared so the popup stays usable after the warning.
            if (!result.IsNullOrEmpty())
            {
                IsBusy = false;
                DisplayError(result);
            }
            else
                Close(true);
        }

        private static void DisplayError(string result)
        {
            // Dispatching here lets the warning be raised safely from either the UI thread or a
            // worker thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Dialog.Warning("HZV", $"{result}{Environment.NewLine}{Environment.NewLine}Um Hilfe zu erhalten, wenden Sie sich bitte an den Dalverex MMI Support unter support@support-desk.example{Environment.NewLine}oder telefonisch unter 0800 - 12 34 567 (kostenfrei).");
            });
        }

        /// <summary>
        /// Returns true only when at least one value differed and the file was written
        /// successfully. It returns false when there was no change, and also on a missing path or a
        /// write failure, where hzvSettingsError is set as well. Only a true result triggers the
        /// service restart.
        /// </summary>
        public bool ApplyHzvSettings()
        {
            // Cleared on every call so that an error from an earlier save is not reported again.
            hzvSettingsError = null;

            var serviceConfPath = ViewModel.GetServiceConfPath();

            if (serviceConfPath.IsNullOrEmpty())
            {
                hzvSettingsError = "Die MMI Pharmindex Pro Konfigurationsdatei wurde nicht gefunden.";

                return false;
            }

            List<string> serviceConfContent = File.ReadAllLines(serviceConfPath).ToList();

            bool IsDataInConfContentChanged(string haevgKey, string haevgValue)
            {
                // A null value is written as "key=" rather than being left out.
                haevgValue = haevgValue ?? string.Empty;

                bool changed = false;

                // Matches the first line whose start equals the key, ignoring case.
                int index = serviceConfContent.FindIndex(s => s.ToLower().StartsWith(haevgKey.ToLower()));

                if (index == -1)
                {
                    serviceConfContent.Add($"{haevgKey}={haevgValue}");
                    changed = true;
                }
                else
                {
                    string[] parts = serviceConfContent[index].Split(new[] { '=' });

                    if (parts.Length != 2 || parts.Length == 2 && parts[1].ToLower() != haevgValue.ToLower() && parts[1].ToLower() != haevgValue.Replace(":","\\:").ToLower())
                    {
                        serviceConfContent[index] = $"{haevgKey}={haevgValue}";
                        changed = true;
                    }
                }

                return changed;
            }

            bool SaveConfFile()
            {
                try
                {
                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Engine, LogEntryType.NotSet, $"Updating MMI_Service\\service.conf");

                    File.WriteAllLines(serviceConfPath, serviceConfContent);

                    Log.Write(LogEntrySeverity.Information, LogEntrySource.Engine, LogEntryType.NotSet, $"Updated: MMI_Service\\service.conf");

                    return true;
                }
                catch (Exception ex)
                {
                    hzvSettingsError = "Beim Schreiben in MMI_Service\\service.conf ist folgender Fehler aufgetreten." + Environment.NewLine + Environment.NewLine + ex.Message;
                    return false;
                }
            }

            bool urlInConfIsChanged = IsDataInConfContentChanged("haevg.url", ViewModel.Url);
            bool systemOidInConfIsChanged = IsDataInConfContentChanged("haevg.systemOid", ViewModel.SystemOid);
            bool secretInConfIsChanged = IsDataInConfContentChanged("haevg.secret", ViewModel.Secret);

            // The non-short-circuit | makes all three calls run, so every key is added or updated
            // in the list before the single write.
            bool conditionToSaveConfIsMet = urlInConfIsChanged | systemOidInConfIsChanged | secretInConfIsChanged;

            if (!conditionToSaveConfIsMet)
                return false;

            return SaveConfFile();
        }

        private string CheckIsMMIServiceReady(string result)
        {
            Log.Write(LogEntrySeverity.Information, LogEntrySource.Engine, LogEntryType.NotSet, $"Warten auf die Initialisierung von MMI Pharmindex Pro.");

            TimeSpan timeout = TimeSpan.FromSeconds(120);

            var stopWatch = ThreadFactory.StartStopwatch();

            // Passes a 120-second timeout and a one-second interval to CSharp.Timeout with a check
            // that the data service reports Online.
            bool mmiIsReady = CSharp.Timeout(() => Singletons.Session.DataServiceClient.TestConnection() == DataServiceClientAvailability.Online, timeout, TimeSpan.FromSeconds(1));

            if (mmiIsReady)
            {
                Log.Write(LogEntrySeverity.Information, LogEntrySource.Engine, LogEntryType.NotSet, $"MMI Pharmindex Pro hat sich nach {stopWatch.Elapsed.ToStringInvariant("mm':'ss")} initialisiert.");
            }
            else
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Engine, LogEntryType.NotSet, $"MMI Pharmindex Pro wurde nicht innerhalb des Timeouts von {timeout.ToStringInvariant("mm':'ss")} initialisiert.");

                // The incoming result is kept when the service becomes ready and replaced only on
                // timeout. The "2 Minuten" wording matches the 120-second timeout above.
                result = "MMI Pharmindex Pro Dienst wurde nicht innerhalb des Timeouts von 2 Minuten initialisiert.";
            }

            return result;
        }

        protected override IEnumerable OnGetState()
        {
            // Yields the three edited values in a fixed order: URL, system OID, secret.
            yield return ViewModel.Url;
            yield return ViewModel.SystemOid;
            yield return ViewModel.Secret;
        }
    }
}
