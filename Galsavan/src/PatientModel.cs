/*
 * Holds the patient-side state of the main window: the current patient, the insurance company
 * groups and their search filter, and a FHIR bundle handed over by a primary system. Bundles
 * arrive either from a server through SetBundle, which fetches them asynchronously, or from an
 * encrypted JSON prescription file through SetErpData, which builds an R4 bundle locally. Both
 * paths store the result in BundleData and then call an update method that maps it onto a Patient.
 * The Stu3 and R4 update paths look up the patient in the database and derive BSNR and LANR. They
 * may then ask the user to link an unknown LANR to a practitioner, or drop the bundle. ClearBundle
 * deletes the bundle on the server and, like a new fetch, calls ResetPrescriptionModel to wipe the
 * patient, the insurance selection and the shared prescription model.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Data;
using ObnoNix.UI;
using GalsavanData;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using GalsavanData.Fhir;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using ValbeRia.Data;
using ValbeRia.Entities;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities.Helper;
using ValbeRia.Json;
using ValbeRia.Logging;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.R4;
using ValbeRia.Fhir.Entities.R4.Helper;
using ValbeRia.IO;
using Galsavan.Models.PrescriptionElectronic;
using static ZalvoVel.CSharp;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace Galsavan
{
    /// <summary>
    ///   Model forpatient data.
    /// </summary>
    public sealed partial class PatientModel : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Backing fields for the bindable properties below; every setter goes through Set so that
        /// bound views are notified of changes.
        /// </summary>
        private Patient? _Patient;
        /// <summary>
        /// Assigned in the constructor on both the success and the failure path, so it is non-null
        /// once construction finishes.
        /// </summary>
        private GalsavanInsuranceCompanyGroupCollection _InsuranceCompanyGroups = null!;
        private GalsavanInsuranceCompanyGroup? _SelectedInsuranceCompanyGroup;
        /// <summary>
        /// Connection data, bundle id and bundle data are written together in SetBundle and cleared
        /// together in ClearBundle; ClearBundle relies on the connection data being present
        /// whenever the id is set.
        /// </summary>
        private FhirConnectionData? _BundleConnectionData;
        private string? _BundleId;
        private string? _BundleBsnr;
        private string? _BundleLanr;
        private FhirOperationResult? _BundleData;
        private ObservableCollection<GalsavanBundleGalsavanPvs> _SentR4Bundles = null!;
        private ObservableCollection<Stu3.GalsavanBundleGalsavanPvs> _SentStu3Bundles = null!;
        private GalsavanBaseBundlePvsGalsavan _GalsavanBaseBundlePvsGalsavan = null!;
        private GalsavanDigaModuleCollection? _CashedDigaModules;

        #endregion

        #region Events

        /// <summary>
        ///   Event handler for Patient property changed event of patient model.
        /// </summary>
        public event EventHandler? PatientChanged;

        /// <summary>
        ///   Event handler for inurance company group selected property changed event of patient model.
        /// </summary>
        public event EventHandler? SelectedInsuranceCompanyGroupChanged;

        #endregion

        #region Constructors

        /// <summary>
        ///   Initializes a new instance of the <see cref="PatientModel"/> class.
        /// </summary>
        public PatientModel()
        {
            // Created before the try block so the base bundle exists even when loading the
            // insurance groups fails.
            GalsavanBaseBundlePvsGalsavan = new GalsavanBaseBundlePvsGalsavan();
            try
            {
                // Fetches the groups from the data service. If this throws, the catch below logs a
                // warning and falls back to an empty collection, so the model still constructs
                // without a reachable server.
                InsuranceCompanyGroups = Singletons.Session.DataServiceClient.GetInsuranceCompanyGroups();
                SentR4Bundles = new ObservableCollection<GalsavanBundleGalsavanPvs>();
                SentStu3Bundles = new ObservableCollection<Stu3.GalsavanBundleGalsavanPvs>();
            }
            catch (Exception exception)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.PrescriptionManager, LogEntryType.Application, "Exception caught while retrieving InsuranceCompanyGroups.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.PrescriptionManager, exception);

                // The sent-bundle collections are created here as well, because a throw from the
                // group lookup skips their creation in the try block.
                InsuranceCompanyGroups = new GalsavanInsuranceCompanyGroupCollection();
                SentR4Bundles = new ObservableCollection<GalsavanBundleGalsavanPvs>();
                SentStu3Bundles = new ObservableCollection<Stu3.GalsavanBundleGalsavanPvs>();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        ///   Gets or sets the patient.
        /// </summary>
        public Patient? Patient
        {
            get => _Patient;
            set
            {
                // PatientChanged is raised after every assignment, including the null assigned by
                // ResetPrescriptionModel, without checking whether Set reported a change.
                Set(ref _Patient, value, nameof(Patient));
                PatientChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///   Gets or sets the insurance company groups.
        /// </summary>
        public GalsavanInsuranceCompanyGroupCollection InsuranceCompanyGroups
        {
            get => _InsuranceCompanyGroups;
            set => Set(ref _InsuranceCompanyGroups, value, nameof(InsuranceCompanyGroups));
        }

        /// <summary>
        ///   Gets or sets the selected insurance company group.
        /// </summary>
        public GalsavanInsuranceCompanyGroup? SelectedInsuranceCompanyGroup
        {
            get => _SelectedInsuranceCompanyGroup;
            set
            {
                // As with Patient, the change event is raised on every assignment, including
                // resets to null.
                Set(ref _SelectedInsuranceCompanyGroup, value, nameof(SelectedInsuranceCompanyGroup));
                SelectedInsuranceCompanyGroupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///   Gets the connection data of the bundle.
        /// </summary>
        public FhirConnectionData? BundleConnectionData
        {
            get => _BundleConnectionData;
            // Private setters mean only SetBundle and ClearBundle change the connection data,
            // which keeps it in step with BundleId.
            private set => Set(ref _BundleConnectionData, value, nameof(BundleConnectionData));
        }

        /// <summary>
        ///   Gets the bundle id.
        /// </summary>
        public string? BundleId
        {
            get => _BundleId;
            private set => Set(ref _BundleId, value, nameof(BundleId));
        }

        /// <summary>
        ///   Gets the bundle data.
        /// </summary>
        public FhirOperationResult? BundleData
        {
            get => _BundleData;
            // Besides SetBundle, the prescription-file import writes BundleData, and it does so
            // without setting an id or connection data.
            private set => Set(ref _BundleData, value, nameof(BundleData));
        }

        /// <summary>
        ///   Gets or sets the sent stu3 bundles.
        /// </summary>
        public ObservableCollection<Stu3.GalsavanBundleGalsavanPvs> SentStu3Bundles
        {
            get => _SentStu3Bundles;
            set => Set(ref _SentStu3Bundles, value, nameof(SentStu3Bundles));
        }

        /// <summary>
        ///   Gets or sets the sent r4 bundles.
        /// </summary>
        public ObservableCollection<GalsavanBundleGalsavanPvs> SentR4Bundles
        {
            get => _SentR4Bundles;
            set => Set(ref _SentR4Bundles, value, nameof(SentR4Bundles));
        }

        /// <summary>
        ///   Gets or sets the BSNR of the bundle.
        /// </summary>
        public string? BundleBsnr
        {
            get => _BundleBsnr;
            // BundleBsnr and BundleLanr are reset to null at the start of each update and refilled
            // from the base bundle once the patient has been resolved.
            set => Set(ref _BundleBsnr, value, nameof(BundleBsnr));
        }

        /// <summary>
        ///   Gets or sets the LANR of the bundle.
        /// </summary>
        public string? BundleLanr
        {
            get => _BundleLanr;
            set => Set(ref _BundleLanr, value, nameof(BundleLanr));
        }

        /// <summary>
        ///   Gets or sets the base bundle.
        /// </summary>
        public GalsavanBaseBundlePvsGalsavan GalsavanBaseBundlePvsGalsavan
        {
            get => _GalsavanBaseBundlePvsGalsavan;
            // Replaced with a fresh instance by ResetPrescriptionModel; the update methods then
            // attach the current Stu3 or R4 bundle to that instance.
            set => Set(ref _GalsavanBaseBundlePvsGalsavan, value, nameof(GalsavanBaseBundlePvsGalsavan));
        }

        #endregion

        #region Commands

        public Command ResetSelectedInsuranceCompanyGroupCommand => RegisterCommand(() => ResetSelectedInsuranceCompanyGroupCommand, () => new Command(ResetSelectedInsuranceCompanyGroupCommand_Execute));

        /// <summary>
        /// The command parameter is the search text entered by the user, handled by
        /// SearchInsuranceCompanyGroupsCommand_Execute.
        /// </summary>
        public Command<string> SearchInsuranceCompanyGroupsCommand => RegisterCommand(() => SearchInsuranceCompanyGroupsCommand, () => new Command<string>(SearchInsuranceCompanyGroupsCommand_Execute));

        #endregion

        #region Command handlers

        /// <summary>
        ///   Resets the selected inurance company group.
        /// </summary>
        private void ResetSelectedInsuranceCompanyGroupCommand_Execute()
        {
            // Assigning null raises SelectedInsuranceCompanyGroupChanged; the menu is scrolled
            // afterwards so it reflects the cleared selection.
            SelectedInsuranceCompanyGroup = null;
            Singletons.Views.MainWindowPatientMenu.ScrollSelectedInsuranceCompanyGroupIntoView();
        }
        /// <summary>
        ///   Searches the inurance company groups.
        /// </summary>
        /// <param name="parameter"> Command parameter. </param>
        private void SearchInsuranceCompanyGroupsCommand_Execute(string? parameter)
        {
            // Splits on spaces and drops empty entries, so "  Nord   Land " gives the two terms
            // Nord and Land; a null parameter leaves parts null.
            var parts = parameter?.Split(new []{' '}, StringSplitOptions.RemoveEmptyEntries);

            // A group stays visible if it is the selected one, if the search is blank, or if its
            // name contains every term ignoring case. With the terms Nord and Land, "Nord Kasse
            // Land" stays visible and "Süd Land" is hidden. The blank check comes before
            // parts.All, so a null parts is never enumerated.
            foreach (var insuranceCompanyGroup in InsuranceCompanyGroups)
                insuranceCompanyGroup.IsVisible = insuranceCompanyGroup == SelectedInsuranceCompanyGroup || parameter.IsNullOrWhiteSpace() || parts.All(s => insuranceCompanyGroup.Name.Contains(s, SpecialStringComparisons.IgnoreCase));

            // scroll only if search string is empty
            if(parameter.IsNullOrWhiteSpace())
                Singletons.Views.MainWindowPatientMenu.ScrollSelectedInsuranceCompanyGroupIntoView();
        }

        #endregion

        #region Accssor methods

        /// <summary>
        /// Sets Bundle from Json as FhirOperationResult.Data. Method deserializes Json to ElectronicPrescriptionData.
        /// Calls method for converting the data to R4 FHIR standart.
        /// </summary>
        /// <param name="erpDataJsonFileFullName">Full file name to Json.</param>
        public void SetErpData(string erpDataJsonFileFullName)
        {
            // Skipped entirely in IsData4Care mode and when the file does not exist, which leaves
            // any previously loaded bundle untouched.
            if (App.IsData4Care || !File.Exists(erpDataJsonFileFullName))
                return;

            try
            {
                // The file is decrypted with the RSA private key taken from the embedded
                // certificate, and the plaintext is deserialized into ElectronicPrescriptionData.
                // The data is then converted into an R4 bundle stored in BundleData. Any exception
                // in this chain is logged as a warning and not shown to the user.
                var data = JSerialize.Deserialize<ElectronicPrescriptionData>(StandaloneDataDecryption.Decrypt(GetPrivateKeyFromEmbeddedResource(), erpDataJsonFileFullName));
                ConvertElectronicPrescriptionDataToR4FhirBundle(data);
                // This path sets no bundle id or connection data; it only relies on BundleData,
                // which the conversion just filled, and on the R4 update reading it.
                UpdateDataFromR4Bundle();
            }
            catch (Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Application, LogEntryType.Application, "Bei der Deserialisierung des E-Rezeptes ist folgender Fehler aufgetreten:");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Application, ex);
            }
        }

        /// <summary>
        /// Converts ElectronicPrescriptionData into R4FHIR Bundle.
        /// </summary>
        /// <param name="prescriptionData">ElectronicPrescriptionData, which should be converted.</param>
        private void ConvertElectronicPrescriptionDataToR4FhirBundle(ElectronicPrescriptionData prescriptionData)
        {
            // Each resource is built from the flat prescription data and attached only when its
            // IsEmpty reports content, so blank sections of the file do not produce empty FHIR
            // entries.
            var bundle = new GalsavanBundlePvsGalsavan();

            var composition = new GalsavanComposition();
            // The composition always gets a start-up context coding with code 1 and is attached
            // unconditionally, unlike the resources below.
            composition.Codings.Add(new GalsavanCoding { Code = "1", ExtensionUrl = GalsavanComposition.ExtensionUrlStartUpContext, System = GalsavanComposition.SystemUrlStartUpContext });
            bundle.GalsavanComposition = composition;

            var galsavanOrganization = CreateGalsavanOrganization(prescriptionData);
            if (!galsavanOrganization.IsEmpty)
                bundle.GalsavanOrganization = galsavanOrganization;

            // The issuing practitioner is added first and the responsible one second. Each is
            // checked on its own, so the list can end up with zero, one or two entries.
            var galsavanPractitionerIssuing = CreateGalsavanPractitioner(prescriptionData, true);
            if (!galsavanPractitionerIssuing.IsEmpty)
                bundle.GalsavanPractitioners.Add(galsavanPractitionerIssuing);

            var galsavanPractitionerResponsible = CreateGalsavanPractitioner(prescriptionData, false);
            if (!galsavanPractitionerResponsible.IsEmpty)
                bundle.GalsavanPractitioners.Add(galsavanPractitionerResponsible);

            var galsavanPatient = CreateGalsavanPatient(prescriptionData);
            if (!galsavanPatient.IsEmpty)
                bundle.GalsavanPatient = galsavanPatient;

            var galsavanCoverage = CreateGalsavanCoverage(prescriptionData);
            if (!galsavanCoverage.IsEmpty)
                bundle.GalsavanCoverage = galsavanCoverage;

            // A value of -1 for Asv means "not set", so the flag state is only set when the
            // file carries a flag. The composition built above keeps its start-up context coding.
            if ((int)prescriptionData.Asv != -1)
                composition.FlagState = prescriptionData.Asv;

            // Only a non-empty bundle replaces BundleData. Otherwise the previous BundleData stays
            // in place, and the R4 update that SetErpData calls next works on it.
            if (!bundle.IsEmpty)
                BundleData = new FhirOperationResult { IsR4 = true, Data = bundle };
        }

        /// <summary>
        /// Creates GalsavanOrganization froom data, deserialized in ElectronicPrescriptionData.
        /// </summary>
        /// <param name="data">ElectronicPrescriptionData data, which contains data for organization: organization name, identifier, address, phone and fax.</param>
        /// <returns>Object of GalsavanOrganization.</returns>
        private GalsavanOrganization CreateGalsavanOrganization(ElectronicPrescriptionData data)
        {
            // Copies the organization fields one to one. Nothing is trimmed or validated here;
            // blank values are left to the IsEmpty check in the caller.
            return new GalsavanOrganization
            {
                OrganizationIdentifier = data.OrganizationBsnr,
                Name = data.OrganizationName,
                Address = new GalsavanAddress
                {
                    Street = data.OrganizationStreet,
                    HouseNumber = data.OrganizationHouseNumber,
                    AddressSuffix = data.OrganizationAddressSuffix,
                    ZipCode = data.OrganizationZipCode,
                    City = data.OrganizationCity,
                    CountryCode = data.OrganizationCountryCode,
                },
                Phone = data.OrganizationPhone,
                Fax = data.OrganizationFax
            };
        }

        /// <summary>
        /// Creates issuing or responsible GalsavanPractitioner from deserialized data.
        /// </summary>
        /// <param name="data">Deserialized data.</param>
        /// <param name="isIssuing">Is issuing or responsible.</param>
        /// <returns>GalsavanPractitioner.</returns>
        private GalsavanPractitioner CreateGalsavanPractitioner(ElectronicPrescriptionData data, bool isIssuing)
        {
            // isIssuing selects between the two parallel sets of practitioner fields in the file.
            // Every field, the name parts included, comes from the same set.
            var galsavanPractitioner = new GalsavanPractitioner
            {
                HumanName = CreateGalsavanHumanName(
                    isIssuing ? data.PractitionerIssuingHumanNameTitle : data.PractitionerResponsibleHumanNameTitle,
                    isIssuing ? data.PractitionerIssuingHumanNameFirstNames : data.PractitionerResponsibleHumanNameFirstNames,
                    isIssuing ? data.PractitionerIssuingHumanNameLastName : data.PractitionerResponsibleHumanNameLastName,
                    isIssuing ? data.PractitionerIssuingHumanNameSuffix : data.PractitionerResponsibleHumanNameSuffix,
                    isIssuing ? data.PractitionerIssuingHumanNamePrefixWord : data.PractitionerResponsibleHumanNamePrefixWord),
                QualificationJobTitle = isIssuing ? data.PractitionerIssuingQualificationJobTitle : data.PractitionerResponsibleQualificationJobTitle,
                QualificationType = isIssuing ? data.PractitionerIssuingQualificationType : data.PractitionerResponsibleQualificationType
            };

            // The practitioner identifier is stored as a LANR identifier and only when it is not
            // blank, so a practitioner without one has an empty Identifiers list.
            string lanr = isIssuing ? data.PractitionerIssuingIdentifier : data.PractitionerResponsibleIdentifier;
            if (!lanr.IsNullOrWhiteSpace())
                galsavanPractitioner.Identifiers.Add(new GalsavanIdentifier { System = GalsavanPractitioner.SystemUrlLanr, Value = lanr });

            return galsavanPractitioner;
        }

        /// <summary>
        /// Creates object of GalsavanHumanName from input strings.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="firstNames">First name.</param>
        /// <param name="lastName">Last name.</param>
        /// <param name="nameAddition">Name addition.</param>
        /// <param name="prefixWord">Prefix word.</param>
        /// <returns>GalsavanHumanName.</returns>
        private GalsavanHumanName CreateGalsavanHumanName(string title, string firstNames, string lastName, string nameAddition, string prefixWord)
        {
            var galsavanHumanName = new GalsavanHumanName();
            galsavanHumanName.Title = title;
            // The single firstNames string is wrapped in a one-element collection even when it is
            // null or empty.
            galsavanHumanName.FirstNames = new ObservableCollection<string>(new string[] { firstNames });
            galsavanHumanName.LastName = lastName;
            galsavanHumanName.NameAddition = nameAddition;
            galsavanHumanName.PrefixWord = prefixWord;

            return galsavanHumanName;
        }

        /// <summary>
        /// Creates GalsavanPatient from deserialized data.
        /// </summary>
        /// <param name="data">ElectronicPrescriptionData.</param>
        /// <returns>GalsavanPatient.</returns>
        private GalsavanPatient CreateGalsavanPatient(ElectronicPrescriptionData data)
        {
            // A null or empty first-name list from the file becomes an empty collection, whereas
            // the practitioner path always yields exactly one first-name entry.
            return new GalsavanPatient
            {
                HumanName = new GalsavanHumanName
                {
                    Title = data.PatientTitle,
                    FirstNames = (data.PatientFirstNames == null || !data.PatientFirstNames.Any()) ? new ObservableCollection<string>() : new ObservableCollection<string>(data.PatientFirstNames),
                    LastName = data.PatientLastName,
                    NameAddition = data.PatientNameAddition,
                    PrefixWord = data.PatientPrefixWord
                },
                Address = new GalsavanAddress
                {
                    Street = data.PatientStreet,
                    HouseNumber = data.PatientHouseNumber,
                    AddressSuffix = data.PatientAddressSuffix,
                    ZipCode = data.PatientZipCode,
                    City = data.PatientCity,
                    CountryCode = data.PatientCountryCode
                },
                Birthday = data.PatientBirthday,
                InsuraceID = data.PatientInsuraceID,              
            };
        }

        /// <summary>
        /// Creates GalsavanCoverage from deserialized data.
        /// </summary>
        /// <param name="data">ElectronicPrescriptionData.</param>
        /// <returns>GalsavanCoverage.</returns>
        private GalsavanCoverage CreateGalsavanCoverage(ElectronicPrescriptionData data)
        {
            // The insurance end date is built from year and month only, with the day passed as
            // null.
            return new GalsavanCoverage
            {
                InsuranceEndDate = new PartialDate(data.InsuranceEndYear, data.InsuranceEndMonth, null),
                PatientPayment = data.PatientPayment,
                Iknr = data.Iknr, IkName = data.IkName, Wop = data.Wop,
                InsuranceProvider = data.InsuranceProvider,
                InsuranceType = data.InsuranceType,
                Bpg = data.Bpg, Dmp = data.Dmp
            };
        }

        /// <summary>
        /// Retrieves private key from Resources folder.
        /// </summary>
        /// <returns>The private key of the certificate in the resource folder.</returns>
        public AsymmetricAlgorithm? GetPrivateKeyFromEmbeddedResource()
        {
            // The certificate is embedded as a manifest resource under this fixed name and opened
            // with the password from StandaloneDataSource.
            string certificateResourceName = "Galsavan.Resources.Files.StandaloneCertificate.pfx";
            string password = StandaloneDataSource.Password;

            using (Stream? certificateStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(certificateResourceName))
            {
                if (certificateStream == null)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.Application, LogEntryType.Application, "Bei der Deserialisierung des E-Rezeptes ist folgender Fehler aufgetreten: Resource not found.");
                }

                // The whole resource is read into one byte array sized from the stream length. The
                // PFX is then loaded with the Exportable flag, and GetRSAPrivateKey returns null
                // if the certificate carries no RSA private key.
                var certificateBytes = new byte[certificateStream!.Length];
                certificateStream.Read(certificateBytes, 0, certificateBytes.Length);

                // Create a certificate object from the byte array
                return new X509Certificate2(certificateBytes, password, X509KeyStorageFlags.Exportable).GetRSAPrivateKey();
            }
        }

                /// <summary>
        ///   Sets bundle.
        /// </summary>
        /// <param name="bundleId"> Bundle id. </param>
        /// <param name="connectionData"> Connection data. </param>
        public void SetBundle(string? bundleId, FhirConnectionData connectionData)
        {
            // Ignored in IsData4Care mode and for a blank id; in neither case is the current
            // bundle touched.
            if (App.IsData4Care)
                return;

            if (bundleId.IsNullOrWhiteSpace())
                return;

            // An id that fails DataValidation.BundleId is reported to the user and the
            // prescription model is reset. The stored bundle id and data are left as they were,
            // because ResetPrescriptionModel does not clear them.
            if (!DataValidation.BundleId(bundleId))
            {
                Dialog.Error($"Die übergebene Kontext-ID {bundleId} ist länger als 64 Zeichen oder enthält ungültige Zeichen. Bitte kontaktieren Sie Ihren PVS-Hersteller oder unseren Support per E-Mail an support@{App.ProductName}.example");
                ResetPrescriptionModel();
                return;
            }

            // CreateFhirClient returns the client together with the connection data actually used,
            // and that is what gets stored, so a later ClearBundle talks to the same server. A
            // null client only produces the configuration warning in the else branch.
            var fhirClient = Singletons.Session.CreateFhirClient(connectionData, out var effectiveConnectionData);
            if(fhirClient != null)
            {
                // The fetch runs asynchronously while the busy indicator of the main window is
                // shown; the continuation below receives the fetched result.
                Async.Create(() => fhirClient?.GetBundleFromServer(bundleId))
                     .BusyIndicator(Try(() => Singletons.Views.MainWindow)?.BusyIndicator)
                     .Run(data =>
                     {
                         // A null result keeps the previous bundle and patient and only shows a
                         // warning.
                         if (data == null)
                         {
                             Dialog.Warning("Primärsystem", "Beim Übermitteln der Daten ist ein Fehler aufgetreten.");
                             return;
                         }

                         // store bundle id (delete again, when application of program is closed, set new patient or close application)
                         BundleConnectionData = effectiveConnectionData;
                         // Connection data, id and result are stored before the reset.
                         // ResetPrescriptionModel leaves them alone, so it clears only the
                         // patient-side state, and UpdateDataFromBundle then reads the new
                         // BundleData.
                         BundleId = bundleId;
                         BundleData = data;

                         // Both sent-bundle lists are emptied whenever a new bundle is received.
                         SentStu3Bundles.Clear();
                         SentR4Bundles.Clear();

                         ResetPrescriptionModel();

                         //Display warning, when no valid startupcontext was sent or fhir context was missing..

                         switch (data.State)
                         {
                             // The state only decides the menu colour and whether a warning is
                             // shown. Ok turns the menu green silently, MinorError turns it orange
                             // and shows the server message, and any other state turns it red with
                             // the message or a default text plus support contact. Every branch
                             // still maps the bundle onto the patient.
                             case FhirOperationState.Ok:
                                 {
                                     Singletons.ViewModels.MainWindow.Menu.MenuPrimarySystemColor = GalsavanColors.GreenD2;

                                     UpdateDataFromBundle();
                                     break;
                                 }
                             case FhirOperationState.MinorError:
                                 {
                                     Singletons.ViewModels.MainWindow.Menu.MenuPrimarySystemColor = GalsavanColors.Orange;

                                     Dialog.Warning("Primärsystem", BundleData?.Message);
                                     UpdateDataFromBundle();
                                     break;
                                 }
                             default:
                                 {
                                     Singletons.ViewModels.MainWindow.Menu.MenuPrimarySystemColor = GalsavanColors.Red;
                                     Dialog.Warning("Primärsystem", $"{BundleData?.Message ?? "Bei der Übertragung ist ein Fehler aufgetreten."}\r\n\r\nUm Hilfe zu erhalten, wenden Sie sich bitte an den Contoso Support unter support@{App.ProductName}.example\r\noder telefonisch unter 0800 - 12 34 567 (kostenfrei).");
                                     UpdateDataFromBundle();
                                     break;
                                 }
                         }
                     });
            }
            else
                Dialog.Warning("Primärsystem", "Das Primärsystem muss konfiguriert werden, bevor Patientendaten übermittelt werden können.");
        }
        /// <summary>
        ///   Clears bundle.
        /// </summary>
        public void ClearBundle()
        {
            // A configuration switch keeps the bundle on the server and all local state as they
            // are; an empty id means there is nothing to delete.
            if (Config.Database.FhirDoNotDeleteBundle)
                return;

            if (BundleId.IsNullOrEmpty())
                return;

            // Reuses the connection data stored by SetBundle, which is set together with BundleId,
            // and BundleId was just found to be non-empty.
            var fhirClient = Singletons.Session.CreateFhirClient(BundleConnectionData!, out _);
            if (fhirClient != null)
            {
                // Local state is cleared only when a client could be created; otherwise the id,
                // data and patient stay loaded.
                fhirClient.DeleteBundleFromServer(BundleId!);
                BundleConnectionData = null;
                BundleId = null;
                BundleData = null;

                SentStu3Bundles.Clear();
                SentR4Bundles.Clear();
                BundleBsnr = null;
                BundleLanr = null;

                ResetPrescriptionModel();
            }

        }

        /// <summary>
        /// Resets Prescription model.
        /// </summary>
        private void ResetPrescriptionModel()
        {
            // Setting Patient and SelectedInsuranceCompanyGroup to null raises both change events.
            // The shared prescription model loses its documents, its send list, its medication
            // plan and its sent hash. The menu colour returns to black and a fresh base bundle
            // replaces the old one. BundleId, BundleData and the connection data are not touched
            // here.
            Patient = null;
            SelectedInsuranceCompanyGroup = null;
            Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear();
            Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocumentsForSend = null;
            Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();
            Singletons.ViewModels.MainWindow.PrescriptionModel.SentBundleHashCode = 0;
            Singletons.ViewModels.MainWindow.Menu.MenuPrimarySystemColor = Colors.Black;

            GalsavanBaseBundlePvsGalsavan = new GalsavanBaseBundlePvsGalsavan();
        }

        /// <summary>
        ///   Updates data from bundle.
        /// </summary>
        public void UpdateDataFromBundle()
        {
            // BundleData.IsR4 picks the path. A null BundleData or a non-R4 result goes to the
            // Stu3 method, which returns early if the data is not a Stu3 bundle.
            if (BundleData?.IsR4 is true)
            {
                UpdateDataFromR4Bundle();
                return;
            }
            UpdateDataFromStu3Bundle();
        }
        /// <summary>
        ///   Updates data from stu3 bundle.
        /// </summary>
        public void UpdateDataFromStu3Bundle()
        {
            // Cleared first so that an update that returns early never leaves values from the
            // previous bundle behind.
            BundleBsnr = null;
            BundleLanr = null;

            var fhirData = BundleData?.Data as Stu3.GalsavanBundlePvsGalsavan;
            if (fhirData == null)
                return;

            // Attached before anything else reads the base bundle; the BSNR and LANR lookups
            // further down read from this object.
            GalsavanBaseBundlePvsGalsavan.Stu3GalsavanBundlePvsGalsavan = fhirData;

            #region Patient

            var requiredBsnr = default(string);
            var requiredLanr = default(string);

            #region Coverage

            // create coverage
            var coverage = new CareCoverage();
            // Pharmacy mode only: here the coverage is filled from the bundle and later passed to
            // the patient filter, while other modes pass null in its place.
            if (Config.App.IsPharmacy)
            {
                // set default infos from insurance information
                coverage.AssignmentOfBenefits = !fhirData.Coverage!.HasBeenPaid;
                // AssignmentOfBenefits above is the inverse of HasBeenPaid. The documentation time
                // below falls back to the current local time when the bundle has none or has the
                // default DateTimeOffset; otherwise the bundle value is converted to local time.
                coverage.InsuranceStartDate = fhirData.Coverage.InsuranceStartDate;
                coverage.InsuranceMaxRemainingYears = fhirData.Coverage.InsuranceMaxRemainingYears;

                //  set insurance price group
                coverage.InsurancePriceGroup = fhirData.Coverage.PriceGroup;

                // set timestamp for documentation time
                if (fhirData.StartUpContext.DocumentationTime == null || fhirData.StartUpContext.DocumentationTime == default(DateTimeOffset))
                    coverage.DocumentationTime = DateTime.Now;
                else
                    coverage.DocumentationTime = fhirData.StartUpContext.DocumentationTime.Value.LocalDateTime;

                // set default values from bundle
                var productSubGroups = default(GalsavanProductSubGroupCollection);
                // The database call runs inside a busy state that ends with the using block.
                using (Singletons.InitializeBusyStateForDatabaseAccess())
                    productSubGroups = Singletons.Session.DataServiceClient.GetProductSubGroups();

                // set insurance company group
                if (!fhirData.Coverage.Iknr.IsNullOrEmpty())
                    Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup = Singletons.ViewModels.MainWindow.PatientModel.InsuranceCompanyGroups.SingleOrDefault(x => x.Iknrs.Contains(fhirData.Coverage.Iknr));   //when no valid iknr has been found, eg because of old data, do not consider this possible exception
            }

            #endregion

            #region Establish backup

            Patient backupPatient = null!;
            // The patient lookup and its conversion run inside a busy state. The filter also
            // returns requiredBsnr and requiredLanr, and a non-null value in either one sends the
            // code into the check below.
            using (Singletons.InitializeBusyStateForDatabaseAccess())
                backupPatient = GalsavanSqlFilters.NewPatientsFilterFromFhirStu3Data(Singletons.Session.DataServiceClient.GetPatient(fhirData)!, fhirData, Config.App.IsPharmacy ? coverage : null, out requiredBsnr, out requiredLanr);
            // Blank identifiers become null. For the LANR, the issuing practitioner's identifier
            // wins; the responsible one is used only when the issuing one is null, not when it is
            // merely blank.
            BundleBsnr = GalsavanBaseBundlePvsGalsavan.OrganzationIdentifier.ToNullIfEmptyOrWhiteSpace();
            BundleLanr = (GalsavanBaseBundlePvsGalsavan.PractitionerIssuingIdentifier ?? GalsavanBaseBundlePvsGalsavan.PractitionerResponsibleIdentifier).ToNullIfEmptyOrWhiteSpace();
            // Setting Patient raises PatientChanged before validation, so the patient is shown
            // even if the checks below later clear the bundle.
            Patient = backupPatient;

            #endregion

            // Product details are refreshed once the new patient is in place.
            Singletons.ViewModels.ContentProductDetails.Refresh();

            // all required infos given, except LANR, which could not be mapped
            if(!App.BundleNoValidation)
            {
                // Validation runs unless App.BundleNoValidation is set, and only when the filter
                // reported a required BSNR or LANR. A required BSNR without a required LANR goes
                // straight to the else branch, which clears the bundle through the patient.
                if (requiredBsnr is not null || requiredLanr is not null)
                {
                    if (requiredLanr is not null)
                    {
                        // search for practitioner with name of issuing or responsible practitioner
                        var currentPractitioner = default(Stu3.GalsavanPractitioner)!;
                        // The issuing practitioner is preferred over the responsible one when
                        // searching users by name.
                        if (fhirData.GalsavanPractitionerIssuing is not null)
                            currentPractitioner = fhirData.GalsavanPractitionerIssuing;
                        else if (fhirData.GalsavanPractitionerResponsible is not null)
                            currentPractitioner = fhirData.GalsavanPractitionerResponsible;

                        var users = Singletons.Session.UserManagementClient.GetUsers();
                        var firstName = currentPractitioner.HumanName.FirstNames?.FirstOrDefault(fn => fn is not null) ?? string.Empty;
                        var lastName = currentPractitioner.HumanName.LastName;
                        // In hospital mode a user matches when the bundle's last name contains the
                        // user's ExtendedLastName and the bundle's first name contains the user's
                        // first name. For example, a bundle last name "Muster-Beispiel" matches a
                        // user "Muster". In other modes both names must be equal, ignoring case.
                        Func<GalsavanUser, bool> searchPredicate = Config.App.IsHospital
                            ? (u => lastName.Contains(u.ExtendedLastName, SpecialStringComparisons.IgnoreCase) && firstName.Contains(u.FirstName, SpecialStringComparisons.IgnoreCase))
                            : (u => lastName.Equals(u.LastName, SpecialStringComparisons.IgnoreCase) && firstName.Equals(u.FirstName, SpecialStringComparisons.IgnoreCase));
                        // Only exactly one matching user counts. With two matches, user stays null
                        // and the code continues as if none matched. If the single match already
                        // lists the required LANR, the method ends here.
                        var isSingleMatch = users.Count(searchPredicate) == 1;
                        var user = isSingleMatch ? users.SingleOrDefault(searchPredicate) : null;
                        if (user?.Lanrs?.Contains(requiredLanr) is true)
                            return;

                        // open popup to set LANR of found practitioner or to create new practitioner
                        if (isSingleMatch)
                        {
                            // The popup lets the user store the LANR for the matched user. On
                            // save, the billing method of the session user is populated with the
                            // required BSNR, the patient is rebuilt from the same bundle and
                            // coverage, and the prescription model refreshes. Closing the popup
                            // calls HandleSaved on its LANR panel.
                            var popupUnkown = new PopupUnkownLanr(requiredLanr, user!.Id);
                            popupUnkown.HandleSaved(() =>
                            {
                                using (Singletons.InitializeBusyStateForDatabaseAccess())
                                    Singletons.Session.DataServiceClient.PopulateBillingMethod(Singletons.Session.User!, requiredBsnr);

                                Patient = GalsavanSqlFilters.NewPatientsFilterFromFhirStu3Data(Singletons.Session.DataServiceClient.GetPatient(fhirData)!, fhirData, Config.App.IsPharmacy ? coverage : null, out _, out _);
                                Singletons.ViewModels.MainWindow.PrescriptionModel.UpdateData();
                            });
                            popupUnkown.Closed += (_, _) => popupUnkown.LanrInformationPanel.HandleSaved();
                            popupUnkown.Show();
                            // Returning here skips the failure warning while the popup handles the
                            // assignment.
                            return;
                        }
                        // Palliative, emergency and Valdaza modes keep the patient even when no
                        // practitioner matches.
                        if (!Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsValdaza)
                        {
                            // no assignment in diga mode without an active license
                            if (Config.App.IsDigaMode && Singletons.Session.Current?.User?.UiConfig?.License?.IsActive is not true)
                                return;

                            // remove patient in windowPatientMenu and clear bundle in case of no match
                            Dialog.Warning("LANR / LZANR Zuordnung fehlgeschlagen", "Es konnte keine automatische Zuordnung des Behandlers über Vorname und Nachname erfolgen. Bitte die Daten in der Benutzerverwaltung überprüfen.");

                            // Reached when no single user matched outside palliative, emergency
                            // and Valdaza modes. In Diga mode without an active license, the
                            // method returns above without any warning or clearing.
                            backupPatient.ClearBundle();
                            return;
                        }
                    }
                    else
                    {
                        // remove patient in windowPatientMenu and clear bundle in case of no match
                        backupPatient.ClearBundle();
                    }
                }
            }
            #endregion
        }

        /// <summary>
        ///   Updates data from r4 bundle.
        /// </summary>
        public void UpdateDataFromR4Bundle()
        {
            // Follows the Stu3 flow with these differences: CheckBundleInformation can stop the
            // update early, cancellation bundles are shown and skip validation, IsData4Care stops
            // before any popup, and name matching compares last names only.
            BundleBsnr = null;
            BundleLanr = null;

            var fhirData = BundleData?.Data as GalsavanBundlePvsGalsavan;
            if (fhirData == null)
                return;

            // A false result leaves BundleBsnr and BundleLanr null and keeps the current patient
            // and base bundle unchanged.
            if (!CheckBundleInformation())
                return;

            GalsavanBaseBundlePvsGalsavan.R4GalsavanBundlePvsGalsavan = fhirData;

            #region Patient

            var requiredBsnr = default(string);
            var requiredLanr = default(string);

            #region Coverage

            // create coverage
            var coverage = new CareCoverage();
            // Pharmacy coverage is filled as in the Stu3 path, but from GalsavanCoverage and from
            // the composition's documentation time.
            if (Config.App.IsPharmacy)
            {
                // set default infos from insurance information
                coverage.AssignmentOfBenefits = !fhirData.GalsavanCoverage!.HasBeenPaid;
                // InsuranceStartDate takes the reference date of the partial start date, and a
                // missing remaining-years value becomes 0.
                coverage.InsuranceStartDate = fhirData.GalsavanCoverage?.InsuranceStartDate?.ReferenceDate;
                coverage.InsuranceMaxRemainingYears = fhirData.GalsavanCoverage?.InsuranceMaxRemainingYears ?? 0;

                //  set insurance price group
                coverage.InsurancePriceGroup = fhirData.GalsavanCoverage.PriceGroup;

                // set timestamp for documentation time
                if (fhirData.GalsavanComposition.DocumentationTime == null || fhirData.GalsavanComposition.DocumentationTime == default(DateTimeOffset))
                    coverage.DocumentationTime = DateTime.Now;
                else
                    coverage.DocumentationTime = fhirData.GalsavanComposition.DocumentationTime.Value.LocalDateTime;

                // set default values from bundle
                var productSubGroups = default(GalsavanProductSubGroupCollection);
                using (Singletons.InitializeBusyStateForDatabaseAccess())
                    productSubGroups = Singletons.Session.DataServiceClient.GetProductSubGroups();

                // set insurance company group
                if (!fhirData.GalsavanCoverage.Iknr.IsNullOrEmpty())
                    Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup = Singletons.ViewModels.MainWindow.PatientModel.InsuranceCompanyGroups.SingleOrDefault(x => x.Iknrs.Contains(fhirData.GalsavanCoverage.Iknr));   //when no valid iknr has been found, eg because of old data, do not consider this possible exception
            }

            #endregion

            #region Establish backup

            Patient backupPatient = null!;
            // Same lookup as in the Stu3 path, using the R4 conversion, which also yields
            // requiredBsnr and requiredLanr.
            using (Singletons.InitializeBusyStateForDatabaseAccess())
                backupPatient = GalsavanSqlFilters.NewPatientsFilterFromFhirR4Data(Singletons.Session.DataServiceClient.GetPatient(fhirData)!, fhirData, Config.App.IsPharmacy ? coverage : null, out requiredBsnr, out requiredLanr);
            BundleBsnr = GalsavanBaseBundlePvsGalsavan.OrganzationIdentifier.ToNullIfEmptyOrWhiteSpace();
            BundleLanr = (GalsavanBaseBundlePvsGalsavan.PractitionerIssuingIdentifier ?? GalsavanBaseBundlePvsGalsavan.PractitionerResponsibleIdentifier).ToNullIfEmptyOrWhiteSpace();
            Patient = backupPatient;

            #endregion

            Singletons.ViewModels.ContentProductDetails.Refresh();

            // A cancellation start-up context only displays the cancellation; the validation block
            // below is skipped for such bundles.
            if (fhirData.IsStartUpContextElectronicCancellation)
                ShowElectronicPrescriptionCancellation(fhirData);

            // all required infos given, except LANR, which could not be mapped
            if (!fhirData.IsStartUpContextElectronicCancellation && !App.BundleNoValidation)
            {
                if (requiredBsnr is not null || requiredLanr is not null)
                {
                    if (requiredLanr is not null)
                    {
                        // search for practitioner with name of issuing or responsible practitioner
                        var currentPractitioner = default(GalsavanPractitioner)!;
                        if (fhirData.GalsavanPractitionerIssuing is not null)
                            currentPractitioner = fhirData.GalsavanPractitionerIssuing;
                        else if (fhirData.GalsavanPractitionerResponsible is not null)
                            currentPractitioner = fhirData.GalsavanPractitionerResponsible;

                        var users = Singletons.Session.UserManagementClient.GetUsers();
                        var firstName = currentPractitioner.HumanName.FirstNames?.FirstOrDefault(fn => fn is not null) ?? string.Empty;
                        var lastName = currentPractitioner.HumanName.LastName;
                        // Unlike the Stu3 path, first names play no part in matching here.
                        // Hospital mode needs only the user's ExtendedLastName to be contained in
                        // the bundle last name; other modes need an equal last name, ignoring
                        // case.
                        Func<GalsavanUser, bool> searchPredicate = Config.App.IsHospital
                            ? (u => lastName.Contains(u.ExtendedLastName, SpecialStringComparisons.IgnoreCase))
                            : (u => lastName.Equals(u.LastName, SpecialStringComparisons.IgnoreCase));
                        var isSingleMatch = users.Count(searchPredicate) == 1;
                        var user = isSingleMatch ? users.SingleOrDefault(searchPredicate) : null;

                        // In IsData4Care mode the method stops after counting matches, so no
                        // popup, warning or clearing happens.
                        if(App.IsData4Care)
                            return;
                        else if (user?.Lanrs?.Contains(requiredLanr) is true)
                            return;

                        // open popup to set LANR of found practitioner or to create new practitioner
                        if (isSingleMatch)
                        {
                            var popupUnkown = new PopupUnkownLanr(requiredLanr, user!.Id);
                            popupUnkown.HandleSaved(() =>
                            {
                                using (Singletons.InitializeBusyStateForDatabaseAccess())
                                    Singletons.Session.DataServiceClient.PopulateBillingMethod(Singletons.Session.User!, requiredBsnr);

                                Patient = GalsavanSqlFilters.NewPatientsFilterFromFhirR4Data(Singletons.Session.DataServiceClient.GetPatient(fhirData)!, fhirData, Config.App.IsPharmacy ? coverage : null, out _, out _);
                                Singletons.ViewModels.MainWindow.PrescriptionModel.UpdateData();
                            });
                            popupUnkown.Closed += (_, _) => popupUnkown.LanrInformationPanel.HandleSaved();
                            popupUnkown.Show();
                            return;
                        }
                        // Palliative, emergency and Valdaza modes keep the patient when no single
                        // practitioner matches.
                        if (!Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsValdaza)
                        {
                            // no assignment in diga mode without an active license
                            if (Config.App.IsDigaMode && Singletons.Session.Current?.User?.UiConfig?.License?.IsActive is not true)
                                return;

                            // remove patient in windowPatientMenu and clear bundle in case of no match
                            Dialog.Warning("LANR / LZANR Zuordnung fehlgeschlagen", "Es konnte keine automatische Zuordnung des Behandlers über Vorname und Nachname erfolgen. Bitte die Daten in der Benutzerverwaltung überprüfen.");

                            // Reached only when no single user matched and, in Diga mode, an
                            // active license exists.
                            backupPatient.ClearBundle();
                            return;
                        }
                    }
                    else
                    {
                        // remove patient in windowPatientMenu and clear bundle in case of no match
                        backupPatient.ClearBundle();
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Looks for the DosageFraction whose description equals dosageElement, compared ordinally
        /// and case-sensitively with ==. The first match in enum order wins. Null or unknown input
        /// returns false, with dosageFraction left null.
        /// </summary>
        private bool TryGetFraction(string dosageElement, [NotNullWhen(true)] out DosageFraction? dosageFraction)
        {
            dosageFraction = null;

            foreach (DosageFraction fraction in Enum.GetValues(typeof(DosageFraction)))
            {
                if (fraction.GetDescription() == dosageElement)
                {
                    dosageFraction = fraction;
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
