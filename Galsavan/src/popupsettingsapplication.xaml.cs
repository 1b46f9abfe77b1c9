/*
 * A settings popup that edits application and UI options through a view model created for this
 * window, then writes them into Config on save. The proxy password lives only in the password box,
 * so it is copied in from the UI config at construction and back out on save. Validating the
 * e-prescription folder sets a flag on the view model, and OnSave checks that flag before writing
 * anything. Saving fills Config.ViewState and Config.App, may also save the automatic update
 * settings, and closes the popup. OnGetState yields the edited values in a fixed sequence as the
 * popup's state.
 */
using System.Collections;
using System.IO;
using ZalvoVel.Extensions;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Galsavan;

namespace Galsavan {
    public partial class PopupSettingsApplication : EditPopupBase {

        /// <summary>
        /// Assigned once in the constructor; the private setter keeps other code from replacing it.
        /// </summary>
        public PopupSettingsApplicationViewModel ViewModel { get; private set; }

        // PasswordBox is handled as special case in modules: PasswordBox can only
        // be accessed in view and not in its DataContext
        public string ProxyPassword {
            get {
                return txtProxyPassword.Password;
            }
            set {
                txtProxyPassword.Password = value;
            }
        }

        // ==============================================================
        // Construct

        public PopupSettingsApplication()
        {
            // The view model gets a reference to this window and exists before InitializeComponent
            // loads the XAML.
            this.ViewModel = new PopupSettingsApplicationViewModel(this);
            InitializeComponent();

            // Must follow InitializeComponent, because txtProxyPassword is only assigned when the
            // XAML is loaded.
            this.ProxyPassword = this.ViewModel.UiConfig.ProxyPassword;

            if (this.ViewModel.IsSpecialMode) {
                // Index 4 is zero-based, so special mode opens on the fifth tab.
                this.tabControl.SelectedIndex = 4;
            }
        }

        // ==============================================================
        // Event handler

        private void PopupSettingsApplication_Validate(object sender, ValidationEventArgs e)
        {

            if (e.Key == "EPrescriptionsStoragePath")
            {
                // Reset to true first, so an earlier failure does not stick; when stand-alone mode
                // is off, the path stays valid and no message is set.
                this.ViewModel.IsValidEPrescriptionsStoragePath = true;

                if (this.ViewModel.UseElectronicPrescriptionStandAlone)
                {
                    // The checks run in order (filled in, then exists, then writable), and the
                    // first failure sets the message and stops.
                    if (!DataValidation.Mandatory(this.ViewModel.EPrescriptionsStoragePath))
                    {
                        e.ErrorMessage = "\"Ordner für E-Rezepte\" ist ein Pflichtfeld";
                        this.ViewModel.IsValidEPrescriptionsStoragePath = false;

                        return;

                    }
                    else if(!Directory.Exists(this.ViewModel.EPrescriptionsStoragePath))
                    {
                        e.ErrorMessage = "\"Ordner für E-Rezepte\" wurde nicht gefunden.";
                        this.ViewModel.IsValidEPrescriptionsStoragePath = false;

                        return;
                    }

                    // The writability check needs no return because nothing follows it.
                    if (!DataValidation.EPrescriptionsStoragePath(this.ViewModel.EPrescriptionsStoragePath))
                    {
                        e.ErrorMessage = "Der Ordner für E-Rezepte ist schreibgeschützt";
                        this.ViewModel.IsValidEPrescriptionsStoragePath = false;
                    }
                }
            }
        }

        // ==============================================================
        // Dialog overrides

        protected override void OnSave() {
            
            // An invalid folder in stand-alone mode aborts the save without closing, so the popup
            // stays open and nothing is written.
            if (this.ViewModel.UseElectronicPrescriptionStandAlone && !this.ViewModel.IsValidEPrescriptionsStoragePath)
            {
                return;

            }

            // update wpf user config
            this.ViewModel.UiConfig.ProxyPassword = this.ProxyPassword;
            this.ViewModel.UiConfig.UseElectronicPrescriptionStandAlone = this.ViewModel.UseElectronicPrescriptionStandAlone;

            // Replaces the current UI config with the edited object as a whole.
            Config.ViewState.CurrentUiConfig = this.ViewModel.UiConfig;

            // update app config
            Config.App.StartupHouseList = this.ViewModel.StartupHouseList;
            Config.App.UseElectronicPrescriptionByDefault = this.ViewModel.UseElectronicPrescriptionByDefault;
            Config.App.UseGalsavanForCreationElectronicPrescription = this.ViewModel.UseGalsavanForCreationElectronicPrescription;
            Config.App.UseElectronicPrescriptionStandAlone = this.ViewModel.UseElectronicPrescriptionStandAlone;
            // Reads back the value just stored so the main window matches the app config.
            Singletons.ViewModels.MainWindow.UseElectronicPrescriptionStandAlone = Config.App.UseElectronicPrescriptionStandAlone;
            Config.App.EPrescriptionsStoragePath = this.ViewModel.EPrescriptionsStoragePath;
            Config.App.KeepWindowInBackgroundOnPVSDataTransfer= this.ViewModel.KeepWindowInBackgroundOnPVSDataTransfer;

            if (this.ViewModel.EnableUpdateView)
            {
                // With the update view enabled, the popup closes only from the callback after
                // SaveAutomaticUpdateSettings; otherwise it closes immediately.
                Async.Create(() => this.ViewModel.SaveAutomaticUpdateSettings())
                .Run(result =>
                {
                    this.Close();
                });
            }
            else { this.Close(); }
        }

        /// <summary>
        /// The yield order is part of the state, so adding or moving an entry changes what is
        /// produced.
        /// </summary>
        protected override IEnumerable OnGetState() {
            yield return this.ViewModel.UiConfig.MinimizeToTray;
            yield return this.ViewModel.UiConfig.SearchShowSamplePackages;
            yield return this.ViewModel.UiConfig.InteractionMinimumSeverity;
            yield return this.ViewModel.UiConfig.InteractionMedPlan;
            yield return this.ViewModel.UiConfig.FreeTextPrescription;
            yield return this.ViewModel.UiConfig.UseElectronicPrescriptionStandAlone;
            yield return this.ViewModel.UiConfig.AddToMedPlan;
            yield return ViewModel.UiConfig.ProxyUrl;
            yield return ViewModel.UiConfig.ProxyUserName;
            // Read from the password box rather than UiConfig, so an unsaved edit in the box is
            // included.
            yield return ProxyPassword;
            yield return ViewModel.StartupHouseList;
            yield return ViewModel.UseElectronicPrescriptionByDefault;
            yield return ViewModel.UseGalsavanForCreationElectronicPrescription;
            yield return ViewModel.UseElectronicPrescriptionStandAlone;
            yield return ViewModel.EPrescriptionsStoragePath;
            yield return ViewModel.EnableUpdateView;
            yield return ViewModel.IsAutomaticUpdateEnabled;
            yield return ViewModel.AutomaticUpdateInstallTime;
            yield return ViewModel.IsAutomaticUpdateDownloadFolderTemp;
            yield return ViewModel.AutomaticUpdateDownloadFolder;
            yield return ViewModel.AutomaticUpdateHost;
            yield return ViewModel.AutomaticUpdateDirectDownload;
            yield return this.ViewModel.KeepWindowInBackgroundOnPVSDataTransfer;
        }
    }
}
