using GalsavanData.Care.Entities;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using Newtonsoft.Json;

namespace GalsavanData.Configuration
{
    /// <summary>
    /// The per-user interface settings (dosage templates, licence, view options). Stored as JSON in the user record
    /// and, for the signed-out state, in the registry.
    /// </summary>
    public sealed class UiConfig
    {
        public UiConfig()
        {
        }

        /// <summary>Reads the settings from their JSON text; null or empty text gives the defaults.</summary>
        public UiConfig(string json)
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                // PopulateObject fills this instance, so members absent from the JSON keep their
                // initial values (License a new object, ProductDetailsInformationExpanded true).
                JsonConvert.PopulateObject(json, this);
            }
        }

        /// <summary>
        /// Copies through a JSON round trip, so the result shares no serialized objects with the
        /// source; a null source gives the defaults.
        /// </summary>
        public UiConfig(UiConfig source) : this(source?.AsString())
        {
        }

        public UserLicense License { get; set; } = new UserLicense();
        public bool LicenseWasOrdered { get; set; }
        public bool LicenseComplete { get; set; }
        public bool LicenseMissing { get; set; }
        public bool LicenseMustBeRecalled { get; set; }
        public bool LicenseWaitingForActivation { get; set; }
        public bool SkipLicenseHint { get; set; }
        public CareLicense CareLicense { get; set; }
        public bool IsDigaMode { get; set; }
        public GalsavanDosageModel DosageTemplates { get; set; }
        public bool TemplatesVisible { get; set; }
        public bool AddToMedPlan { get; set; }
        public bool FreeTextPrescription { get; set; }
        public bool InteractionMedPlan { get; set; }
        public GalsavanInteractionSeverity InteractionMinimumSeverity { get; set; }
        public bool SearchShowSamplePackages { get; set; }
        public bool UseElectronicPrescriptionStandAlone { get; set; }
        public int MinimizeToTray { get; set; }
        public bool TaskbarIconBalloonConfirmed { get; set; }
        public double? ProductInformationGridSplitterPosition { get; set; }
        public bool ProductDetailsInformationExpanded { get; set; } = true;
        public bool ProductDetailsCompanyExpanded { get; set; }
        public bool ProductDetailsAmrExpanded { get; set; }
        public bool ProductDetailsArvExpanded { get; set; }
        public bool ProductDetailsBenefitAssessmentsExpanded { get; set; }
        public bool ProductDetailsVigieAExpanded { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string SelectedStamp { get; set; }

        /// <summary>
        /// Inverse of the string constructor. Every public property is serialized by name, so
        /// renaming one loses its stored value in existing records.
        /// </summary>
        public string AsString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
