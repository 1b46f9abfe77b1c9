/*
 * Shows a popup of electronic prescriptions that can be cancelled, renders each one as HTML and
 * cancels one or all of them through Ti. Each document's content is Base64 XML whose
 * unsignedBundle element holds a second Base64 FHIR bundle, and that bundle yields both the
 * document's identifier and, through an embedded XSLT stylesheet, its HTML.
 * Config.App.UseElectronicPrescriptionStandAlone picks the mode: standalone keeps the full list in
 * StandaloneCancellationDocuments and shows only the selected entry in CancellationDocuments,
 * otherwise every document is shown at once. A cancellation pauses the card check on CardModel,
 * calls Ti in the background, then on success sends a provenance confirmation to the FHIR server
 * and updates lists, files and view. SetSmcBCard switches Ti's connection settings and CardModel's
 * card state to the SMC-B card whose identifier matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Galsavan.Models.Ti;
using ObnoNix.Models;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities.R4;
using ValbeRia.Fhir.Entities.R4.Helper;
using ValbeRia.Logging;

namespace Galsavan
{
    public sealed class PopupElectronicPrescriptionCancellationViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Substrings looked for in Ti's error message; a message containing either one is still
        /// handled as a successful cancellation, so a prescription that is already gone is
        /// confirmed and removed from the list instead of raising a warning.
        /// </summary>
        private const string electronicPrescriptionNotFound = "not found";
        private const string electronicPrescriptionAlreadyDeleted = "already been deleted";
        /// <summary>
        /// Document the cancel-one command works on; in standalone mode it always equals the single
        /// entry of CancellationDocuments.
        /// </summary>
        private ElectronicPrescriptionCancellationDocument _SelectedDocument;
        private ElectronicPrescriptionCancellationDocument _SelectedStandaloneDocument;
        private ObservableCollection<ElectronicPrescriptionCancellationDocument> _CancellationDocuments;
        /// <summary>
        /// Filled only in standalone mode, where it holds every document passed in while
        /// CancellationDocuments holds just the selected one.
        /// </summary>
        private ObservableCollection<ElectronicPrescriptionCancellationDocument> _StandaloneCancellationDocuments;
        private ObservableCollection<TISmcBCard> _SmcBCards;
        #endregion Members

        #region Properties

        public PopupElectronicPrescriptionCancellation View { get; private set; }
        /// <summary>
        /// The shared PopupPrescription view model; its card validation, card check and SMC-B
        /// fields are read and changed here.
        /// </summary>
        public PopupPrescriptionViewModel CardModel { get; private set; }

        public Command<ElectronicPrescriptionCancellationDocument> CancelPrescriptionCommand
        {
            get
            {
                return RegisterCommand(() => CancelPrescriptionCommand,
                     () => new Command<ElectronicPrescriptionCancellationDocument>(CancelPrescriptionCommand_Execute)
                 );
            }
        }

        public Command CancelAllPrescriptionsCommand
        {
            get
            {
                return RegisterCommand(() => CancelAllPrescriptionsCommand,
                     () => new Command(CancelAllPrescriptionsCommand_Execute)
                 );
            }
        }

        public Command<TiCardType> VerifyPinCommand
        {
            get
            {
                return RegisterCommand(() => VerifyPinCommand,
                                  () => new Command<TiCardType>(VerifyPinCommand_Execute)
                             );
            }
        }

        public ElectronicPrescriptionCancellationDocument SelectedDocument
        {
            get
            {
                return _SelectedDocument;
            }
            set
            {
                Set(ref _SelectedDocument, value);
            }
        }

        public ElectronicPrescriptionCancellationDocument SelectedStandaloneDocument
        {
            get { return _SelectedStandaloneDocument; }
            // Choosing a standalone entry replaces CancellationDocuments with a one-item
            // collection, selects it and renders its HTML, so the shown tab always matches the
            // chosen list entry; setting null leaves the previous document shown.
            set
            {
                Set(ref _SelectedStandaloneDocument, value);
                if (value != null)
                {
                    CancellationDocuments = new ObservableCollection<ElectronicPrescriptionCancellationDocument> { value };
                    SelectedDocument = value;
                    CreateHtmlForCancellationDocuments();
                }
            }
        }

        public ObservableCollection<ElectronicPrescriptionCancellationDocument> CancellationDocuments
        {
            get
            {
                return _CancellationDocuments;
            }
            set
            {
                Set(ref _CancellationDocuments, value);
            }
        }

        public ObservableCollection<ElectronicPrescriptionCancellationDocument> StandaloneCancellationDocuments
        {
            get
            {
                return _StandaloneCancellationDocuments;
            }
            set
            {
                Set(ref _StandaloneCancellationDocuments, value);
            }
        }
        public ObservableCollection<TISmcBCard> SmcBCards
        {
            get
            {
                return _SmcBCards;
            }
            private set
            {
                Set(ref _SmcBCards, value);
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Expects at least one document in standalone mode, because the first one is selected at
        /// once through the SelectedStandaloneDocument setter, which also renders its HTML.
        /// </summary>
        public PopupElectronicPrescriptionCancellationViewModel(PopupElectronicPrescriptionCancellation view, ObservableCollection<ElectronicPrescriptionCancellationDocument> cancellationDocuments, ObservableCollection<TISmcBCard> smcBCards)
        {
            View = view;
            CardModel = Singletons.ViewModels.PopupPrescription;
            SmcBCards = smcBCards;

            //Wenn Stand Alone verwendet wird
            if (Config.App.UseElectronicPrescriptionStandAlone)
            {
                StandaloneCancellationDocuments = cancellationDocuments;
                SelectedStandaloneDocument = cancellationDocuments[0];
            }
            else
            {
                CancellationDocuments = cancellationDocuments;
                CreateHtmlForCancellationDocuments();
            }
        }

        /// <summary>
        /// Fills Html and Identifier of each document in CancellationDocuments; an exception from
        /// decoding, XML loading or the transform stops the loop and reaches the caller.
        /// </summary>
        private void CreateHtmlForCancellationDocuments()
        {
            foreach (var cancellationDocument in CancellationDocuments)
            {
                cancellationDocument.Html = GetHtmlAndIdentifierFromContent(cancellationDocument.Document.Content, out string identifier);
                cancellationDocument.Identifier = identifier;
            }
        }

        #endregion Constructors

        /// <summary>
        /// Decodes the Base64 outer XML, takes the Base64 text of its unsignedBundle element and
        /// decodes that as well; the identifier comes from this inner bundle and the HTML comes
        /// from applying the embedded ERP_Stylesheet.xslt to it.
        /// </summary>
        private string GetHtmlAndIdentifierFromContent(string content, out string identifier)
        {
            // Method to extract the identifier from the bundle XML
            string ExtractIdentifierValueFromXml(string xml)
            {
                // Any exception here is logged and turned into a null identifier, so a bundle
                // without a readable identifier still gets its HTML rendered.
                try
                {
                    var xmlToSearch = new XmlDocument();
                    xmlToSearch.LoadXml(xml);
                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, xmlToSearch.OuterXml);

                    var namespaceManager = new XmlNamespaceManager(xmlToSearch.NameTable);
                    // FHIR XML elements sit in the FHIR namespace, so every XPath step needs the
                    // fhir prefix bound here to match.
                    namespaceManager.AddNamespace("fhir", "http://hl7.org/fhir");

                    // First pass: an identifier must match both the system and the type code of an
                    // entry in GalsavanOrganization.IdentifierInfos, tried in list order, and the
                    // first hit wins; for example an identifier with system value S, coding code
                    // value C and a value element with value 123 returns "123" when an entry has
                    // SystemUrl S and TypeCode C.
                    foreach (var identifierInfo in GalsavanOrganization.IdentifierInfos)
                    {
                        string xPath = "//fhir:identifier[fhir:system[@value='" + identifierInfo.SystemUrl + "'] and fhir:type/fhir:coding/fhir:code[@value='" + identifierInfo.TypeCode + "']]/fhir:value";
                        var info = xmlToSearch.SelectSingleNode(xPath, namespaceManager);
                        Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, "Trying XPath: " + xPath);
                        if (info != null && info.Attributes != null)
                        {
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, "Identifier value = " + info.Attributes["value"]?.Value);
                            // FHIR XML stores primitive values in a value attribute, so the result
                            // is read from that attribute and not from the element text.
                            return info.Attributes["value"]?.Value;
                        }
                    }

                    // Fallback: search by identifier system only
                    foreach (var identifierInfo in GalsavanOrganization.IdentifierInfos)
                    {
                        string xPath = "//fhir:identifier[fhir:system[@value='" + identifierInfo.SystemUrl + "']]/fhir:value";
                        var info = xmlToSearch.SelectSingleNode(xPath, namespaceManager);
                        Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, "Fallback XPath: " + xPath);
                        if (info != null && info.Attributes != null)
                        {
                            Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, "Identifier fallback value = " + info.Attributes["value"]?.Value);
                            return info.Attributes["value"]?.Value;
                        }
                    }

                    Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, "No matching identifier found, returning null.");
                    return null;
                }
                catch (Exception e)
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.TI, LogEntryType.ErrorException, string.Format("ExtractIdentifierValueFromXml Exception: {0}", e));
                    return null;
                }
            }

            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
            content = StringToXmlString(content);
            var contentDocument = new XmlDocument();
            contentDocument.LoadXml(content);

            // Read the unsigned bundle and extract the identifier from it
            string unsignedBundle = contentDocument.SelectSingleNode("//unsignedBundle")?.InnerText;
            content = StringToXmlString(unsignedBundle);
            identifier = ExtractIdentifierValueFromXml(content);

            // Transform XML to HTML using XSLT, return HTML
            using (var stylesheetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Galsavan.Resources.Text.ERP_Stylesheet.xslt"))
            {
                if (stylesheetStream != null)
                {
                    // The stylesheet is loaded only when the embedded resource is found under this
                    // exact manifest name.
                    using (var reader = XmlReader.Create(stylesheetStream))
                    {
                        xslCompiledTransform.Load(reader);
                    }
                }
            }

            XsltArgumentList xsltArgumentList = new XsltArgumentList();
            // Reloads the same XmlDocument with the decoded inner bundle, so the transform runs on
            // the bundle and not on the outer wrapper loaded before.
            contentDocument.LoadXml(content);
            StringBuilder result = new StringBuilder();

            using (XmlWriter resultWriter = XmlWriter.Create(result))
            {
                xslCompiledTransform.Transform(contentDocument, xsltArgumentList, resultWriter);
            }

            return result.ToString();
        }

        // Convert string to XML string
        private string StringToXmlString(string str)
        {
            // Throws FormatException for text that is not Base64 and ArgumentNullException for
            // null; the bytes are read as UTF-8.
            byte[] data = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(data);
        }

        #region Commands

        /// <summary>
        /// Cancels one document; when ValidateCards fails it returns before any Ti call.
        /// </summary>
        private void CancelPrescriptionCommand_Execute(ElectronicPrescriptionCancellationDocument parameter)
        {
            View.AirspacePanel.FixAirspace = true;
            // Captured by both lambdas: the background work writes Ti's error into it through ref
            // and the completion lambda reads it to choose success or warning.
            string errorMessage = null;

            if (CardModel.ValidateCards() == false)
            {
                return;
            }
            Async.Create(() =>
            {
                // The card check is paused during the Ti call and restarted with StartCheck(true)
                // at the end of the completion lambda, on success and on warning alike.
                CardModel.StopCheck();
                Ti.ElectronicPrescriptionCancellation(new TiDocumentWithContent[] { parameter.Document }, ref errorMessage);
            })
            .BusyIndicator(View)
            .Run(() =>
            {
                string successMessage = "Das E-Rezept wurde storniert.";

                // The null-conditional IndexOf yields null for a null message and null > -1 is
                // false, so a null message is never a silent failure; the match is case-sensitive,
                // so "Task not found" counts but "Not Found" does not.
                bool isSilentFailure = errorMessage?.IndexOf(electronicPrescriptionNotFound) > -1
                    || errorMessage?.IndexOf(electronicPrescriptionAlreadyDeleted) > -1;
                if (errorMessage.IsNullOrEmpty() || isSilentFailure)
                {
                    // The confirmation list is built from the parameter, so it does not depend on
                    // the Remove that follows.
                    SendConfirmation(new List<TiDocumentWithContent> { parameter.Document });
                    // Das E-Rezept wurde erfolgreich storniert - Update UI
                    CancellationDocuments.Remove(parameter);

                    if (Config.App.UseElectronicPrescriptionStandAlone)
                    {
                        // Update File path
                        string signedBundle = StringToXmlString(SelectedStandaloneDocument.Document.Content);
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(signedBundle);
                        #region Get File name and Path
                        XmlNode taskIdNode = doc.SelectSingleNode("//taskId");
                        string taskId = taskIdNode?.InnerText;
                        // For taskId T the file EPrescriptionsStoragePath/T_TaskAndBundle.xml is
                        // renamed to T_TaskAndBundle_storniert.xml in the same directory; when no
                        // such file exists nothing is renamed.
                        string path = Path.Combine(Config.App.EPrescriptionsStoragePath, $"{taskId}_TaskAndBundle.xml");
                        if (File.Exists(path))
                        {
                            string directory = Path.GetDirectoryName(path);

                            string fileName = Path.GetFileNameWithoutExtension(path);
                            string fileExtension = Path.GetExtension(path);

                            string newFileName = $"{fileName}_storniert{fileExtension}";
                            string newFilePath = Path.Combine(directory, newFileName);

                            File.Move(path, newFilePath);
                        }
                        #endregion

                        // Remove the canceled entry in the standalone list
                        StandaloneCancellationDocuments.Remove(SelectedStandaloneDocument);

                        if (StandaloneCancellationDocuments.Any())
                        {
                            // Selecting the next standalone entry rebuilds CancellationDocuments
                            // with that entry and renders its HTML through the property setter,
                            // before the view is told to refresh.
                            SelectedStandaloneDocument = StandaloneCancellationDocuments.First();
                            View.ListBox_SelectionChanged(null, null);
                            Dialog.Information("E-Rezept", successMessage);
                        }
                        else
                        {
                            Dialog.Information("E-Rezept", successMessage + ". Das Fenster wird geschlossen.");
                            View.Close();
                        }
                    }
                    else
                    {
                        // Wenn noch weitere vorhanden sind, dann wähle das erste aus. Ansonsten, schließe das Fenster
                        if (CancellationDocuments.Any())
                        {
                            SelectedDocument = CancellationDocuments.First();

                            // Das E-Rezept wurde erfolgreich storniert - Update UI
                            View.RadTabControl_SelectionChanged(null, null);
                            Dialog.Information("E-Rezept", successMessage);
                        }
                        else
                        {
                            Dialog.Information("E-Rezept", successMessage + ". Das Fenster wird geschlossen.");
                            View.Close();
                        }
                    }
                }
                else
                {
                    Dialog.Warning("E-Rezept", errorMessage);
                }
                CardModel.StartCheck(true);
                View.AirspacePanel.FixAirspace = false;
            });
        }

        public void ReadCardsFromMultipleTerminals()
        {
        }

        /// <summary>
        /// Cancels every document in CancellationDocuments in one Ti call; Ti's single error
        /// message decides success or failure for the whole batch.
        /// </summary>
        private void CancelAllPrescriptionsCommand_Execute()
        {
            View.AirspacePanel.FixAirspace = true;
            string errorMessage = null;

            if (CardModel.ValidateCards() == false)
            {
                return;
            }
            Async.Create(() =>
            {
                CardModel.StopCheck();
                Ti.ElectronicPrescriptionCancellation(CancellationDocuments.Select(doc => doc.Document).ToArray(), ref errorMessage);
            })
            .BusyIndicator(View)
            .Run(() =>
            {
                bool isSilentFailure = errorMessage?.IndexOf(electronicPrescriptionNotFound) > -1
                    || errorMessage?.IndexOf(electronicPrescriptionAlreadyDeleted) > -1;

                // Keine Fehlernachricht - Alle E-Rezepte wurden erfolgreich storniert - Update UI
                if (errorMessage.IsNullOrEmpty() || isSilentFailure)
                {
                    // The document list is copied with ToList before Clear, so the confirmation
                    // still receives every cancelled document.
                    SendConfirmation(CancellationDocuments.Select(doc => doc.Document).ToList());
                    CancellationDocuments.Clear();
                    Dialog.Information("E-Rezept", "Alle E-Rezepte wurden storniert. Das Fenster wird geschlossen.");
                    View.Close();
                }
                else
                {
                    Dialog.Warning("E-Rezept", errorMessage);
                }

                CardModel.StartCheck(true);
                View.AirspacePanel.FixAirspace = false;
            });
        }

        /// <summary>
        /// Runs only when the patient bundle data is R4 and holds a GalsavanBundlePvsGalsavan;
        /// otherwise nothing is sent and no message is shown.
        /// </summary>
        private void SendConfirmation(List<TiDocumentWithContent> tiDocumentWithContents)
        {
            // Send a confirmation message to the PVS
            if (Singletons.ViewModels.MainWindow.PatientModel.BundleData?.IsR4 != true ||
                !(Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data is GalsavanBundlePvsGalsavan r4BundlePvsGalsavan))
                return;
            Async.Create(() =>
            {
                GalsavanBundleGalsavanPvs bundle = null;
                bundle = new GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                {
                    BundlePvsGalsavanIdentifier = r4BundlePvsGalsavan.Identifier,
                    DeviceNashipCheckNumber = "Y/400/2401/36/672"
                };
                foreach (var tiDocumentWithContent in tiDocumentWithContents)
                {
                    // A document takes part only when a DocumentReference whose ERecipeAccess code
                    // equals its EasytiDocumentUUID exists; documents without one are skipped.
                    var documentReference = r4BundlePvsGalsavan.GalsavanDocumentReferences.FirstOrDefault(dr =>
                        dr.ERecipeAccess?.Code ==
                        tiDocumentWithContent
                            .EasytiDocumentUUID); //Suchen der passenden DocumentReference nach der EasytiDocumentUUID
                    if (documentReference != null)
                    {
                        // Each provenance points at two targets, the bundle named by the
                        // ERecipeAccess code and the DocumentReference by its identifier, and
                        // records the current UTC time in sortable format with a trailing Z.
                        var provenance = new GalsavanProvenanceEPrescription
                        {
                            Targets =
                                new ObservableCollection<GalsavanProvenanceTarget>
                                {
                                    new GalsavanProvenanceTarget
                                    {
                                        ElementReference =
                                            $"{GalsavanProvenanceEPrescription.TargetBundleType}/{documentReference.ERecipeAccess.Code}",
                                        Type = GalsavanProvenanceEPrescription.TargetBundleType
                                    },
                                    new GalsavanProvenanceTarget
                                    {
                                        ElementReference =
                                            $"{GalsavanProvenanceEPrescription.TargetDocuRefType}/{documentReference.Identifier}",
                                        Type = GalsavanProvenanceEPrescription.TargetDocuRefType
                                    }
                                },
                            Recorded = $"{DateTime.UtcNow:s}Z",
                            //Issuing Doctor Name
                            WhoReference =
                                r4BundlePvsGalsavan.GalsavanPractitionerIssuing?.Identifier != null
                                    ? $"Practitioner/{r4BundlePvsGalsavan.GalsavanPractitionerIssuing?.Identifier}"
                                    : null,
                            OnBehalfOf = r4BundlePvsGalsavan.GalsavanOrganization?.Identifier != null
                                ? $"Organization/{r4BundlePvsGalsavan.GalsavanOrganization?.Identifier}"
                                : null
                        };
                        bundle.ProvenanceEPrescriptions.Add(provenance);
                    }
                }

                //Laden des Bundles auf den FHIR Server
                if (bundle.ProvenanceEPrescriptions.Any())
                {
                    var client = Singletons.Session.CreateFhirClient(
                        Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData,
                        out FhirConnectionData fhirConnectionData);
                    return new { FhirOperationResult = client.SaveBundleToServer(null, bundle, true) };
                }
                else
                {
                    return new { FhirOperationResult = new FhirOperationResult() };
                }
            }).BusyIndicator(View).Run(result =>
            {
                //Anzeige Fehlermeldung falls Übermittlung zum PVS mit Fehler abgeschlossen wird
                if (result.FhirOperationResult.State != FhirOperationState.OK)
                {
                    Dialog.Warning("E-Rezept", "Bei der Übergabe der Bestätigung der E-Rezeptstornierung an das PVS ist folgender Fehler aufgetreten:" + Environment.NewLine + result.FhirOperationResult.Message);
                }
            });
        }

        /// <summary>
        /// Opens the PIN entry popup for the HBA card when tiCardType is HBA and for the current
        /// SMC-B card otherwise, passing that card's handle.
        /// </summary>
        private void VerifyPinCommand_Execute(TiCardType tiCardType)
        {
            View.AirspacePanel.FixAirspace = true;
            var tiCardHandle = tiCardType == TiCardType.HBA ? CardModel.CurrentHbaCard.CardHandle : CardModel.CurrentSmcBCard.CardHandle;
            PopupPinEntryRequired popup = new PopupPinEntryRequired(tiCardType, tiCardHandle, true);
            popup.Show();
            View.AirspacePanel.FixAirspace = false;
        }

        #endregion Commands

        #region Methods

        /// <summary>
        /// Picks the SMC-B card whose ErpObject identifier equals the argument and falls back to
        /// the first card in SmcBCards when none matches, so an empty SmcBCards throws here.
        /// </summary>
        public void SetSmcBCard(string identifier)
        {
            Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, $"SetSmcBCard(identifier {identifier})");
            TISmcBCard currentIdentifierSmcBCard = null;
            currentIdentifierSmcBCard = SmcBCards.FirstOrDefault(c => c.ErpObject.Identifier == identifier);
            if (currentIdentifierSmcBCard == null)
            {
                currentIdentifierSmcBCard = SmcBCards[0];
            }
            foreach (var card in SmcBCards)
            {
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.TI, LogEntryType.Debug, $"SmcBCards TelematikId {card.ErpObject.TelematikId} Identifier = {card.ErpObject.Identifier})");
            }
            if (currentIdentifierSmcBCard is not null)
            {
                // Replaces Ti's global connection settings with the chosen card's client URL and
                // credentials; the connector state read at the end of this block is taken after
                // this switch.
                Ti.TIEntryModel = new TIEntryModel
                {
                    Url = currentIdentifierSmcBCard.TiClientUrl,
                    UserName = currentIdentifierSmcBCard.TiClientUserName,
                    Password = currentIdentifierSmcBCard.TiClientPassword,
                };
                CardModel.CurrentSmcBCard = currentIdentifierSmcBCard.CardInfo;
                // Singletons.ViewModels.PopupPrescription is the same object stored in CardModel
                // by the constructor, so this reads the card assigned on the line before; that
                // assignment must come first.
                CardModel.SmcBValidUntil = CardModel.ConvertToOutputdate(Singletons.ViewModels.PopupPrescription.CurrentSmcBCard.CertificateExpirationDate);           //SMCB Karte Gültig
                CardModel.SmcBCardHolder = currentIdentifierSmcBCard.Name;                                                        //SMCB Karte
                CardModel.SmcBPinStatus = CardModel.CurrentSmcBCard.PinStatus?.Status;                                            //SMCB Status                    
                // The PIN can be checked only while the SMC-B PIN status is SMCB_Pin_Verifiable.
                CardModel.IsSmcBPinStateVerifiable = CardModel.SmcBPinStatus == TiPinStatus.SMCB_Pin_Verifiable;                  //SMCB-Karte PIN prüfen
                CardModel.TiStatus = Ti.GetConnectorState();
            }
            else
            {
                CardModel.SmcBCardHolder = "Es wurde keine passende SMC-B-Karte gefunden. Bitte überprüfen Sie Ihre easyTI-Konfiguration.";
                CardModel.CurrentSmcBCard = null;
                CardModel.SmcBValidUntil = null;
                // With the status set to SMCB_Pin_Empty, the next line always makes
                // IsSmcBPinStateVerifiable false.
                CardModel.SmcBPinStatus = TiPinStatus.SMCB_Pin_Empty;
                CardModel.IsSmcBPinStateVerifiable = CardModel.SmcBPinStatus == TiPinStatus.SMCB_Pin_Verifiable;
            }
        }
        #endregion Methods
    }
}
