/*
 * Backs a settings popup for the TI connection: either one URL with a user name and password, or,
 * when multiple BSNRs are used, a list of entries that each have their own URL and credentials.
 * The constructor reads the single settings from configuration and the session's user-management
 * dictionary. It then rebuilds the entry list from a comma-separated key list stored under
 * "EasyTIEntry.Key", where each key names three further values: "<key>.Url", "<key>.UserName" and
 * "<key>.Password". Selecting an entry copies its values into the MultiBSNRs edit properties,
 * saving writes them back, and deleting clears them and drops the key. Connection tests run in the
 * background behind the view's busy indicator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObnoNix.Models;
using GalsavanData.Ti;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using Galsavan.Models.Ti;

namespace Galsavan
{
    public sealed class PopupSettingsAdminTiViewModel : ViewModelBase
    {
        /// <summary>
        /// The UseMultipleBSNRs setter and several commands reach into the view, so this must be
        /// assigned before any of them run.
        /// </summary>
        public PopupSettingsAdminTi View { get; private set; }


        private TIEntryModel _SelectedEntry;
        private string _Url;
        private string _UserName;
        private string _Password;
        /// <summary>
        /// The MultiBSNRs fields are edit buffers for the form. The SelectedEntry setter fills
        /// them, and Save copies them into an entry and the dictionary.
        /// </summary>
        private string _MultiBSNRsUrl;
        private string _MultiBSNRsUserName;
        private string _MultiBSNRsPassword;
        private string _MultiBSNRsBsnrStandort;
        private bool _Logging;
        private bool _LoggingCards;
        /// <summary>
        /// Starts false and is only ever set to true, after a successful test. A later failed test
        /// does not reset it for the lifetime of this instance.
        /// </summary>
        private bool _IsConnectionTestSuccessful;
        private bool _UseMultipleBSNRs;

        #region Commands

        public Command TestConnectionCommand
        {
            get
            {
                return RegisterCommand(() => TestConnectionCommand, () => new Command(TestConnectionCommand_Execute, CanTestconnectionExecute));
            }
        }
        
        #endregion

        public PopupSettingsAdminTiViewModel(PopupSettingsAdminTi view)
            : base()
        {
            // Assigned first because setting UseMultipleBSNRs below resizes the popup and relabels
            // its cancel button through View.
            this.View = view;

            this.Url = Config.ServerConfig.EasyTiUrl;
            this.UserName = Singletons.Session.UserManagementClient.GetDictionaryValue("Ti.UserName");
            // The single-connection credentials come from the user-management dictionary, while
            // the URL comes from server configuration.
            this.Password = Singletons.Session.UserManagementClient.GetDictionaryValue("Ti.Auth");

            this.UseMultipleBSNRs = Config.App.UseMultipleBSNRs;

            this.Logging = Config.Logging.EasyTI;
            this.LoggingCards = Config.Logging.EasyTICards;

            // Written to the field directly because the property has no setter.
            this._IsConnectionTestSuccessful = false;

            // Runs last, so Entries is filled only after the mode and the view layout are set.
            LoadDataFromDictionary();
    }

        #region Command Executions

        public Command NewEntryCommand
        {
            // Both New and Delete are enabled only while an entry is selected. New then clears
            // that selection to start a fresh entry.
            get { return RegisterCommand(() => NewEntryCommand, () => new Command(NewEntryCommand_Execute, () => SelectedEntry != null)); }
        }

        public Command DeleteEntryCommand
        {
            get { return RegisterCommand(() => DeleteEntryCommand, () => new Command(DeleteEntryCommand_Execute, () => SelectedEntry != null)); }
        }

        public Command SaveEntryCommand
        {
            get { return RegisterCommand(() => SaveEntryCommand, () => new Command(SaveEntryCommand_Execute)); }
        }

        private void TestConnectionCommand_Execute()
        {
            // Nothing is tested unless the view's validation passes.
            if (this.View.RaiseValidate())
            {
                string url = this.Url;
                string userName = this.UserName;
                string password = this.Password;

                // In multi-BSNR mode the stored values of the selected entry are tested. Unsaved
                // edits in the MultiBSNRs fields are not used.
                if (this.UseMultipleBSNRs)
                {
                    url = this.SelectedEntry.Url;
                    userName = this.SelectedEntry.UserName;
                    password = this.SelectedEntry.Password;
                }

                // The test runs off the UI thread, and the callback shows the result dialog once
                // the Boolean arrives.
                this.TestConnection(url, userName, password)
                    .Run(result =>
                    {
                        if (result)
                        {
                            Dialog.Information("Verbindung", "Die Verbindung war erfolgreich.");
                            _IsConnectionTestSuccessful = true;
                        }
                        else
                        {
                            Dialog.Warning("Verbindung", "Die Verbindung ist fehlgeschlagen.");
                        }
                        
                    });
            }
        }

        /// <summary>
        /// With multiple BSNRs an entry must be selected in the list box. In single mode the
        /// command is always enabled.
        /// </summary>
        private bool CanTestconnectionExecute ()
        {
            if (this.UseMultipleBSNRs && this.View.EntryListBox.SelectedItem != null)
            {
               return true;
            }else if (!this.UseMultipleBSNRs)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a fresh TiClient from the given URL and credentials inside the background task,
        /// so the call does not depend on the view model's current fields.
        /// </summary>
        public Async<Boolean> TestConnection(String url, String userName, String password)
        {
            return Async.Create<Boolean>(() =>
            {
                var easyTiClient = new TiClient(url, new TiConnectionData(userName, password));
                return easyTiClient.TestConnection();
            })
                .BusyIndicator(this.View);
        }

        #endregion


        #region Properties

        public String Url
        {
            get { return this._Url; }
            set { this.Set(ref this._Url, value); }
        }

        public String UserName
        {
            get { return this._UserName; }
            set { this.Set(ref this._UserName, value); }
        }

        public String Password
        {
            get { return this._Password; }
            set { this.Set(ref this._Password, value); }
        }

        public String MultiBSNRsUrl
        {
            get { return this._MultiBSNRsUrl; }
            set { this.Set(ref this._MultiBSNRsUrl, value); }
        }

        public String MultiBSNRsUserName
        {
            get { return this._MultiBSNRsUserName; }
            set { this.Set(ref this._MultiBSNRsUserName, value); }
        }

        public String MultiBSNRsPassword
        {
            get { return this._MultiBSNRsPassword; }
            set { this.Set(ref this._MultiBSNRsPassword, value); }
        }

        public String MultiBSNRsBsnrStandort
        {
            get { return this._MultiBSNRsBsnrStandort; }
            set { this.Set(ref this._MultiBSNRsBsnrStandort, value); }
        }


        public Boolean Logging
        {
            get { return this._Logging; }
            set { this.Set(ref this._Logging, value); }
        }

        public Boolean LoggingCards
        {
            get { return this._LoggingCards; }
            set { this.Set(ref this._LoggingCards, value); }
        }

        public ObservableCollection<TIEntryModel> Entries { get; set; } = new ObservableCollection<TIEntryModel>();

        /// <summary>
        /// Setting null, for example after a delete, clears all three edit buffers to null.
        /// </summary>
        public TIEntryModel SelectedEntry
        {
            get { return this._SelectedEntry; }
            set
            {
                this.Set(ref this._SelectedEntry, value);
                MultiBSNRsUrl = this._SelectedEntry?.Url;
                MultiBSNRsUserName = this._SelectedEntry?.UserName;
                MultiBSNRsPassword = this._SelectedEntry?.Password;
            }
        }

        public Boolean UseMultipleBSNRs
        {
            get { return this._UseMultipleBSNRs; }
            set
            {
                this.Set(ref this._UseMultipleBSNRs, value);
                // The wider layout of 700 against 500 makes room for the entry list shown in
                // multi-BSNR mode.
                this.View.PopupWidth = this._UseMultipleBSNRs ? 700 : 500;
                // The cancel button may not exist yet when this runs during construction, so its
                // label is only set when it is present.
                if (this.View.btnCancel != null)
                {
                    this.View.btnCancel.Text = this._UseMultipleBSNRs ? "Schliessen" : "Abbrechen";
                }

            }
        }

        public Boolean IsConnectionTestSuccessful
        {
            get { return this._IsConnectionTestSuccessful; }
        }

        /// <summary>
        /// Keys whose URL, user name or password is missing or blank are skipped. For "A,B" where B
        /// has no password, only A's entry is listed.
        /// </summary>
        private void LoadDataFromDictionary()
        {            
            var EasyTiInstancesString = Singletons.Session.UserManagementClient.GetDictionaryValue("EasyTIEntry.Key");
            
            // A missing key list gives an empty array, so no entries are loaded.
            var EasyTiInstances = EasyTiInstancesString?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
            foreach (var instance in EasyTiInstances)
            {
                              
                var entry = new TIEntryModel
                {                    
                    Url = Singletons.Session.UserManagementClient.GetDictionaryValue($"{instance}.Url"),
                    UserName = Singletons.Session.UserManagementClient.GetDictionaryValue($"{instance}.UserName"),
                    Password = Singletons.Session.UserManagementClient.GetDictionaryValue($"{instance}.Password"),                    
                };

                if (!entry.Url.IsNullOrWhiteSpace() && !entry.UserName.IsNullOrWhiteSpace() && !entry.Password.IsNullOrWhiteSpace())
                {
                  this.Entries.Add(entry);
                }
            }
        }

        private void SaveEntryCommand_Execute()
        {
            // && binds tighter than ||, so this passes when the URL is set, or when both user name
            // and password are set. View.Save below runs whether or not this passes.
            if (!this.MultiBSNRsUrl.IsNullOrWhiteSpace() || !this.MultiBSNRsUserName.IsNullOrWhiteSpace() && !this.MultiBSNRsPassword.IsNullOrWhiteSpace())
            {
                if (this.View.RaiseValidate())
                {
                    // No selection means a new entry is added. Otherwise the selected entry is
                    // updated in place.
                    if (this.SelectedEntry == null)
                    {
                        if (!this.MultiBSNRsUrl.EndsWith("/"))
                        {
                            this.MultiBSNRsUrl += "/";
                        }
                        var newEntry = new TIEntryModel
                        {
                            Url = this.MultiBSNRsUrl,
                            UserName = this.MultiBSNRsUserName,
                            Password = this.MultiBSNRsPassword
                        };

                        // The raw key list is read again here, including keys whose values are
                        // incomplete, so a new key number never collides with any stored key.
                        var existingKeys = Singletons.Session.UserManagementClient.GetDictionaryValue("EasyTIEntry.Key")?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();
                        var newIndex = GenerateNewKey(existingKeys);

                        this.Entries.Add(newEntry);

                        // Empty strings are stored as null.
                        Singletons.Session.UserManagementClient.SetDictionaryValue($"{newIndex}.Url", newEntry.Url.IsNullOrEmpty() ? null : newEntry.Url);
                        Singletons.Session.UserManagementClient.SetDictionaryValue($"{newIndex}.UserName", newEntry.UserName.IsNullOrEmpty() ? null : newEntry.UserName);
                        Singletons.Session.UserManagementClient.SetDictionaryValue($"{newIndex}.Password", newEntry.Password.IsNullOrEmpty() ? null : newEntry.Password);

                        // The new key goes at the end of the list, matching Add above, which keeps
                        // the positional match between Entries and the stored keys.
                        existingKeys.Add(newIndex);
                        Singletons.Session.UserManagementClient.SetDictionaryValue("EasyTIEntry.Key", string.Join(",", existingKeys));

                        // Selects the new entry in the list so that it is shown as the current
                        // one.
                        this.View.EntryListBox.SelectedItem = newEntry;
                    }
                    else
                    {
                        if (!this.MultiBSNRsUrl.EndsWith("/"))
                            this.MultiBSNRsUrl += "/";

                        this.SelectedEntry.Url = this.MultiBSNRsUrl;
                        this.SelectedEntry.UserName = this.MultiBSNRsUserName;
                        this.SelectedEntry.Password = this.MultiBSNRsPassword;
                        // The key is found by list position. If no key matches, the in-memory
                        // entry is changed but nothing is written to the dictionary.
                        string key = GetKeyForSelectedEntry();

                        if (key != null)
                        {
                            Singletons.Session.UserManagementClient.SetDictionaryValue($"{key}.Url", this.SelectedEntry.Url.IsNullOrEmpty() ? null : this.SelectedEntry.Url);
                            Singletons.Session.UserManagementClient.SetDictionaryValue($"{key}.UserName", this.SelectedEntry.UserName.IsNullOrEmpty() ? null : this.SelectedEntry.UserName);
                            Singletons.Session.UserManagementClient.SetDictionaryValue($"{key}.Password", this.SelectedEntry.Password.IsNullOrEmpty() ? null : this.SelectedEntry.Password);
                        }
                    }
                }                             
            }
            
            // The view's own save runs after any entry work, even when the entry fields were left
            // empty.
            this.View.Save();
        }


        public void DeleteEntryCommand_Execute()
        {
            if (this.SelectedEntry != null)
            {
                // All stored keys, complete or not, so that removing one keeps every other key in
                // the list written back below.
                var keys = Singletons.Session.UserManagementClient.GetDictionaryValue("EasyTIEntry.Key")?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();
                // The list position of the selected entry is used as the position among the stored
                // keys of complete entries, so Entries must keep the same order as that list.
                var listedKeys = GetListedKeys();
                var index = this.Entries.IndexOf(this.SelectedEntry);
                if (index >= 0 && index < listedKeys.Count)
                {
                    var keyToDelete = listedKeys[index];

                    this.Entries.Remove(this.SelectedEntry);

                    Singletons.Session.UserManagementClient.SetDictionaryValue($"{keyToDelete}.Url", null);
                    Singletons.Session.UserManagementClient.SetDictionaryValue($"{keyToDelete}.UserName", null);
                    Singletons.Session.UserManagementClient.SetDictionaryValue($"{keyToDelete}.Password", null);

                    keys.Remove(keyToDelete);
                    // When the last key goes, the list value itself is cleared to null instead of
                    // being stored as an empty string.
                    Singletons.Session.UserManagementClient.SetDictionaryValue("EasyTIEntry.Key", keys.Count > 0 ? string.Join(",", keys) : null);

                    // Clearing the selection also empties the three MultiBSNRs edit fields through
                    // the SelectedEntry setter.
                    this.SelectedEntry = null;
                }
            }
        }

        /// <summary>
        /// Builds the next key as one above the highest number after the "EasyTIInstanz" prefix.
        /// For example, with "EasyTIInstanz1,EasyTIInstanz3" the result is "EasyTIInstanz4". Keys
        /// without that prefix are ignored, and prefixed keys with a non-numeric tail count as 0.
        /// With no keys the result is "EasyTIInstanz1".
        /// </summary>
        private string GenerateNewKey(List<string> existingKeys)
        {
            int maxIndex = existingKeys
                .Where(k => k.StartsWith("EasyTIInstanz"))
                .Select(k =>
                {
                    // Splitting "EasyTIInstanz12" on the prefix gives an empty string and "12", so
                    // parts[1] holds the number.
                    var parts = k.Split(new[] { "EasyTIInstanz" }, StringSplitOptions.None);
                    return (parts.Length > 1 && int.TryParse(parts[1], out var num)) ? num : 0;
                })
                .DefaultIfEmpty(0)
                .Max();

            return $"EasyTIInstanz{maxIndex + 1}";
        }

        /// <summary>
        /// Relies on the same order between Entries and the complete stored keys that
        /// DeleteEntryCommand_Execute uses. It returns null when the entry is not in the list or
        /// lies beyond the keys.
        /// </summary>
        private string GetKeyForSelectedEntry()
        {
            var keys = GetListedKeys();
            var index = this.Entries.IndexOf(this.SelectedEntry);

            if (index < 0 || index >= keys.Count)
                return null;

            return keys[index];
        }

        /// <summary>
        /// Returns the stored keys whose URL, user name and password are all set, in stored order.
        /// </summary>
        private List<string> GetListedKeys()
        {
            // Every key costs up to three dictionary lookups per call, and this runs on every save
            // of an existing entry and on every delete.
            var client = Singletons.Session.UserManagementClient;
            var keys = client.GetDictionaryValue("EasyTIEntry.Key")?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();
            return keys.Where(k => !client.GetDictionaryValue($"{k}.Url").IsNullOrWhiteSpace()
                && !client.GetDictionaryValue($"{k}.UserName").IsNullOrWhiteSpace()
                && !client.GetDictionaryValue($"{k}.Password").IsNullOrWhiteSpace()).ToList();
        }

        /// <summary>
        /// Only the list selection and the password box are cleared here. Save takes its add path
        /// only when SelectedEntry is null.
        /// </summary>
        private void NewEntryCommand_Execute()
        {
            this.View.EntryListBox.SelectedItem = null;
            this.View.txtMultiBSNRsPassword.Password = null;
        }
        #endregion
    }
}
