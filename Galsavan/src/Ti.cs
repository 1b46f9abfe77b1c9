/*
 * Wraps a TI REST client in static helpers for card and PIN queries, comfort signature status,
 * connector state, organization and practitioner lookups and saves, and the electronic
 * prescription workflow. The private TiClient property picks the client: with multiple BSNRs and a
 * complete TIEntryModel it builds a fresh client from those credentials on each read, otherwise it
 * returns the session client. Sending starts in SendStatelessDocuments, which clones each document
 * once per repeat part. SendERecipe then builds each clone on the server from view-model data,
 * signs the whole set, transmits it and writes task ids and bundles back, and CreatePdf makes the
 * patient printout. REST failures become German messages or Errors lists through
 * TryGetTiResultRestResponseError and CreateErrorMessageFromTiErrors, while most lookups answer
 * null on any exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using ObnoNix;
using GalsavanData.DataService.Enums;
using GalsavanData.Fhir;
using ZalvoVel;
using ValbeRia.Logging;
using ValbeRia.Rest;
using GalsavanData.Ti;
using ValbeRia.Json;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using GalsavanData.Ti.Results;
using ZalvoVel.Extensions;
using ValbeRia.Data;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.R4;
using System.Security.Cryptography;
using System.Windows;
using Telerik.Windows.Controls;
using System.Security.Cryptography.Xml;
using ZalvoVel.UI.Dialogs;
using ValbeRia.Fhir;
using Galsavan.Models.Ti;

namespace Galsavan
{
    public static partial class Ti
    {
        #region Constants && Properties
        /// <summary>
        /// Compared with the Major part of the server version in
        /// IsEasyTiVersionSupportsERezeptWorkflow14. Example: "3.0" gives major 3, which meets this
        /// value, so CreateErpPatient passes true to GetBpg and GetDmp. "2.9" gives 2 and does not.
        /// </summary>
        private const int MinMajorVersionSupportedERezeptWorkflow14 = 3;
        /// <summary>
        /// Shared text for any 401 response. The save methods, CanCreateERecipe and the preview and
        /// cancellation paths return or store it directly. The Convert methods wrap it as the
        /// Detail of a single TiRestResponseError so that it goes through the same error
        /// formatting.
        /// </summary>
        private const string errorMessageLogin = "Die Zugangsdaten zur Telematikinfrastruktur (TI) sind nicht korrekt. Die Überprüfung erfolgt unter dem Menüpunkt \"Einstellungen (Zahnrad) -> Verwaltung -> TI\".";

        /// <summary>
        /// True when a multi-BSNR entry has Url, UserName and Password all set, or in single-BSNR
        /// mode when the session has a client. The checks match the TiClient property below.
        /// </summary>
        public static bool CanTiClientBeUsed
        {
            get
            {
                // The same four conditions appear in TiClient. If they ever differ, this property
                // could answer true while TiClient hands back a null session client, or the
                // reverse.
                if (Config.App.UseMultipleBSNRs && TIEntryModel != null && !TIEntryModel.Url.IsNullOrEmpty() && !TIEntryModel.UserName.IsNullOrEmpty() && !TIEntryModel.Password.IsNullOrEmpty())
                {
                    return true;
                }
                else if (!Config.App.UseMultipleBSNRs && Singletons.Session.TiClient != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Read afresh by CanTiClientBeUsed and TiClient on every access, so assigning a new entry
        /// takes effect at the next call without rebuilding anything. Setting it to null in
        /// multi-BSNR mode makes TiClient fall back to the session client.
        /// </summary>
        public static TIEntryModel TIEntryModel { get; set; }

        /// <summary>
        /// In multi-BSNR mode with a complete entry, every read builds a new client from the
        /// current credentials. Otherwise the session client is returned, and it can be null.
        /// </summary>
        private static TiClient TiClient
        {
            get
            {
                if (Config.App.UseMultipleBSNRs && TIEntryModel != null && !TIEntryModel.Url.IsNullOrEmpty() && !TIEntryModel.UserName.IsNullOrEmpty() && !TIEntryModel.Password.IsNullOrEmpty())
                {
                    // Nothing is cached, so two reads of TiClient within one statement, as in the
                    // log lines below, create two separate clients with the same URL and
                    // credentials.
                    return new TiClient(TIEntryModel.Url, new TiConnectionData(TIEntryModel.UserName, TIEntryModel.Password));
                }
                else
                {
                    // May be null. Callers that invoke a method on it then get a
                    // NullReferenceException, which most public methods here catch and report as
                    // null, false or a message.
                    return Singletons.Session.TiClient;

                }

            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns only SMC-B and HBA cards. Any failure, including a missing client, gives null,
        /// not an empty list.
        /// </summary>
        public static List<TiCardInfo> GetCardInfos()
        {
            try
            {
                // Cards of any other TiCardType are dropped. A null client or a null Data both end
                // in an exception, which the catch turns into null.
                return TiClient.GetCardInfos().Data.Where(card =>
                    card.CardType == TiCardType.SmbCard ||
                    card.CardType == TiCardType.HBACard).ToList();

            }
            catch (Exception ex)
            {
                // Nothing is logged here, so the caller gets null with no trace of the cause.
                return null;
            }
        }

        /// <summary>
        /// Uses the same card filter as the overload above, but the client is built from the passed
        /// entry whatever UseMultipleBSNRs and TIEntryModel say. A null entry or a failing call
        /// returns null.
        /// </summary>
        public static List<TiCardInfo> GetCardInfos(TIEntryModel easyTIEntryModel)
        {
            try
            {
                return new TiClient(easyTIEntryModel.Url, new TiConnectionData(easyTIEntryModel.UserName, easyTIEntryModel.Password)).GetCardInfos().Data.Where(card =>
                    card.CardType == TiCardType.SmbCard ||
                    card.CardType == TiCardType.HBACard).ToList();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on success, or a readable German error message. No Guid means create and a
        /// Guid means update.
        /// </summary>
        public static string SaveOrganization(TIEntryModel easyTIEntryModel, TiOrganization tiOrganization)
        {
            // Stays null on the success path. Callers take a null result as success and any text
            // as an error to show.
            string result = null;
            try
            {
                // Built from the passed entry rather than the TiClient property, so saving works
                // with credentials that differ from TIEntryModel and in either BSNR mode.
                var entryClient = new TiClient(easyTIEntryModel.Url, new TiConnectionData(easyTIEntryModel.UserName, easyTIEntryModel.Password));

                // Logs the URL and user name only; the password is not written.
                Log.Write(LogEntrySeverity.Information, LogEntrySource.Ti, LogEntryType.General, "SaveOrganization easyTIEntryModel.Url " + easyTIEntryModel.Url + " TiClient.Username " + easyTIEntryModel.UserName + "  ");

                // IsNullOrEmpty treats an empty Guid string like null, so such an organization is
                // created, not updated.
                if (tiOrganization.Guid.IsNullOrEmpty())
                {
                    entryClient.CreateOrganization(tiOrganization);
                }
                else
                {
                    entryClient.UpdateOrganization(tiOrganization);
                }
                return result;
            }
            catch (RestException restException)
            {
                // A 401 means wrong credentials, so the fixed settings hint is shown instead of
                // server details.
                if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    result = errorMessageLogin;
                }
                else
                {
                    // The response body may carry a structured error list.
                    // TryGetTiResultRestResponseError returns null when it does not, and that
                    // selects the plain exception message below.
                    var resultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                    if (resultRestResponseError == null || resultRestResponseError.Errors == null)
                    {
                        // Used when the body cannot be read as an error list, so the user sees the
                        // REST exception's own message text.
                        result = restException.Message;
                    }
                    else
                    {
                        // The singular or plural wording in the following branches depends on how
                        // many errors the server returned.
                        result = "Beim Versuch, die Daten der Betriebsstätte zu speichern, hat easyTI folgende";
                        if (resultRestResponseError.Errors.Count() == 1)
                        {
                            result += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        else
                        {
                            result += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        // Example: two server errors give the plural heading, a blank line, and
                        // then two formatted blocks from CreateErrorMessageFromTiErrors.
                        result += CreateErrorMessageFromTiErrors(resultRestResponseError.Errors);
                    }

                }
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from a null entry or from client construction,
                // is returned as its bare message without the German heading.
                return ex.Message;
            }
        }

        /// <summary>
        /// Same create-or-update flow and error handling as SaveOrganization, without the log line.
        /// A null result means success.
        /// </summary>
        public static string SavePractitioner(TIEntryModel easyTIEntryModel, TiPractitioner tiPractitioner)
        {
            string result = null;
            try
            {
                var entryClient = new TiClient(easyTIEntryModel.Url, new TiConnectionData(easyTIEntryModel.UserName, easyTIEntryModel.Password));

                // An empty Guid string counts as none here too, so the practitioner is created.
                if (tiPractitioner.Guid.IsNullOrEmpty())
                {
                    entryClient.CreatePractitioner(tiPractitioner);
                }
                else
                {
                    entryClient.UpdatePractitioner(tiPractitioner);
                }
                return result;
            }
            catch (RestException restException)
            {
                if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    result = errorMessageLogin;
                }
                else
                {
                    var resultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                    // TryGetTiResultRestResponseError already returns null when the error list is
                    // absent, so a non-null result here has Errors to count.
                    if (resultRestResponseError is null)
                    {
                        result = restException.Message;
                    }
                    else
                    {
                        // This text names the practice location even though a practitioner is
                        // being saved.
                        result = "Beim Versuch, die Daten der Betriebsstätte zu speichern, hat easyTI folgende";
                        if (resultRestResponseError.Errors.Count() == 1)
                        {
                            result += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        else
                        {
                            result += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        result += CreateErrorMessageFromTiErrors(resultRestResponseError.Errors);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Null stands for any failure, including a null session client, so callers cannot tell a
        /// server error from an unavailable client.
        /// </summary>
        public static TiComfortSignatureStatus GetComfortSignatureStatus(string cardHandle)
        {
            try
            {
                return TiClient.GetComfortSignatureStatus(cardHandle);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the status as reported after activation. Any failure gives null, with nothing
        /// logged.
        /// </summary>
        public static TiComfortSignatureStatus ActivateComfortSignature(string cardHandle)
        {
            try
            {
                return TiClient.ActivateComfortSignature(cardHandle);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The nullable return lets null mean that the query failed, as distinct from any real
        /// TiPinStatus value.
        /// </summary>
        public static TiPinStatus? GetPinStateByCardHandleAndCardType(string cardHandle, TiCardType cardType)
        {
            try
            {
                // An HBA card uses PIN_CH and every other card type uses PIN_SMC.
                return TiClient.GetPinStateByCardHandleAndPinType(cardHandle, cardType == TiCardType.HBACard ? TiPinType.PIN_CH : TiPinType.PIN_SMC);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the connector's VPN TI connection status text exactly as the server sends it.
        /// </summary>
        public static string GetConnectorState()
        {
            try
            {
                // Any missing part of the status chain, or a failed call, gives "unbekannt".
                return TiClient.GetConnectorStatus().Data.Connector.VpnTiStatus.ConnectionStatus;
            }
            catch (Exception ex)
            {
                return "unbekannt";
            }
        }

        /// <summary>
        /// Null means the verify call threw. Otherwise the client's operation result is passed on
        /// unchanged.
        /// </summary>
        public static TiPinOperationResult? VerifyPinByByType(string cardHandle, TiCardType tiCardType)
        {
            try
            {
                // Same PIN type choice as GetPinStateByCardHandleAndCardType: PIN_CH for an HBA
                // card and PIN_SMC for every other card type.
                return TiClient.VerifyPinByCardHandleAndPinType(cardHandle, tiCardType == TiCardType.HBACard ? TiPinType.PIN_CH : TiPinType.PIN_SMC);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns whatever the client reports. On a REST failure it returns a German message, so
        /// callers cannot tell a message from a plain result by type alone.
        /// </summary>
        public static string CanCreateERecipe()
        {
            try
            {
                // The client comes from the TiClient property, so multi-BSNR credentials apply
                // here.
                return TiClient.CanCreateERecipe();
            }
            catch (RestException restException)
            {
                // Same three-way choice as the save methods: the login hint on 401, the raw
                // exception message when the body has no error list, and otherwise a heading plus
                // the formatted errors.
                string result = null;
                if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    result = errorMessageLogin;
                }
                else
                {
                    var resultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                    if (resultRestResponseError is null)
                    {
                        result = restException.Message;
                    }
                    else
                    {
                        result = "Beim Versuch, zu überprüfen ob das Modul 'EREZ_CRE' für die Nutzung der Anwendung E-Rezept für Leistungserbringer vorhanden ist, hat easyTI folgende";
                        if (resultRestResponseError.Errors.Count() == 1)
                        {
                            result += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        else
                        {
                            result += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        result += CreateErrorMessageFromTiErrors(resultRestResponseError.Errors);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // A non-REST failure, including one from a null session client, also comes back as
                // a plain string.
                return ex.Message;
            }

        }

        /// <summary>
        /// Builds the full document on the server, then asks for a preview. Returns null and sets
        /// errorMessage when either step fails. Non-REST failures from the preview call are not
        /// caught.
        /// </summary>
        public static string GetStatelessDocumentPreview(GalsavanBaseBundlePvsGalsavan galsavanBaseBundlePvsGalsavan, PrescriptionDocument document, ref string errorMessage)
        {
            // Cleared first so a successful preview leaves no earlier text in the caller's
            // variable.
            errorMessage = null;
            try
            {
                // GetErpEntireDocument catches REST failures of the build call and returns them as
                // Errors, so the check below handles them and the catch does not. Exceptions from
                // CreateErpEntireDocument are not caught and leave this method, for example an
                // unmapped enum value, a document with neither Billable nor FreeOfCharge set, or a
                // document with no items.
                var erpEntireDocument = GetErpEntireDocument(CreateErpEntireDocument(document, galsavanBaseBundlePvsGalsavan));
                if (erpEntireDocument.Errors.Any())
                {
                    errorMessage = "Beim Versuch, eine E-Rezept-Vorschau zu erstellen hat easyTI folgende";
                    if (erpEntireDocument.Errors.Count() == 1)
                    {
                        errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                    }
                    else
                    {
                        errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                    }
                    errorMessage += CreateErrorMessageFromTiErrors(erpEntireDocument.Errors);
                    // Null is the failure signal, and errorMessage then holds the text to show.
                    return null;
                }

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Ti, LogEntryType.General, "OrganizationByTelematikId TiClient.Url " + TiClient.BaseUrl + " TiClient.Username " + TiClient.ConnectionData.Username + "  ");

                // The preview is made from the content the server returned for the built document,
                // not from local data.
                return TiClient.GetStatelessDocumentPreview(erpEntireDocument.Data);
            }
            catch (RestException restException)
            {
                // Only REST failures of the preview call arrive here, because the build step turns
                // its own into Errors.
                if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    errorMessage = errorMessageLogin;
                }
                else
                {
                    var resultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                    if (resultRestResponseError is null)
                    {
                        errorMessage = restException.Message;
                    }
                    else
                    {
                        errorMessage = "Beim Versuch, eine E-Rezept-Vorschau zu erstellen hat easyTI folgende";
                        if (resultRestResponseError.Errors.Count() == 1)
                        {
                            errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        else
                        {
                            errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        errorMessage += CreateErrorMessageFromTiErrors(resultRestResponseError.Errors);
                    }
                }
                // Same failure signal as above: a null return with errorMessage set.
                return null;
            }
        }

        /// <summary>
        /// On success errorMessage stays null. Errors in the result or in the REST response become
        /// a German message.
        /// </summary>
        public static void ElectronicPrescriptionCancellation(TiDocumentWithContent[] tiDocumentWithContents, ref string errorMessage)
        {
            try
            {
                // Set inside the try, so a non-REST exception leaves the caller's earlier value as
                // it was.
                errorMessage = null;

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Ti, LogEntryType.General, "OrganizationByTelematikId TiClient.Url " + TiClient.BaseUrl + " TiClient.Username " + TiClient.ConnectionData.Username + "  ");
                // All documents are revoked in one call. Problems with single documents come back
                // in Errors rather than as an exception.
                TiResults<TiDocumentWithContent> tiResult = TiClient.RevokeStatelessDocument(tiDocumentWithContents);
                // Errors without an exception still count as failure, and the caller sees them
                // only through errorMessage.
                if (tiResult.Errors.Any())
                {
                    errorMessage = "Beim Versuch, ein E-Rezept zu stornieren hat easyTI folgende";
                    if (tiResult.Errors.Count() == 1)
                    {
                        errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                    }
                    else
                    {
                        errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                    }
                    errorMessage += CreateErrorMessageFromTiErrors(tiResult.Errors);
                }
            }
            catch (RestException restException)
            {
                // A REST failure gives the caller nothing beyond errorMessage. Exceptions of any
                // other type propagate to the caller.
                if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    errorMessage = errorMessageLogin;
                }
                else
                {
                    var resultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                    if (resultRestResponseError is null)
                    {
                        errorMessage = restException.Message;
                    }
                    else
                    {
                        errorMessage = "Beim Versuch, ein E-Rezept zu stornieren hat easyTI folgende";
                        if (resultRestResponseError.Errors.Count() == 1)
                        {
                            errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        else
                        {
                            errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                        }
                        errorMessage += CreateErrorMessageFromTiErrors(resultRestResponseError.Errors);
                    }
                }
            }
        }

        public static void SendStatelessDocuments(GalsavanBaseBundlePvsGalsavan galsavanBaseBundlePvsGalsavan, PrescriptionDocument[] documents, out PrescriptionDocument[] prescriptionDocumentsForSend, out string errorMessage, System.Action showPopup = null, System.Action closePopup = null)
        {
            // Cleared first. It stays null unless a send stage fails, because CreatePdf clears any
            // printout error.
            errorMessage = null;

            // Runs across all documents, unlike recurringIndex, so each clone lands in the next
            // free slot.
            var documentIndex = 0;
            // Array length is the sum of RecurringTotal over all documents, so a document with
            // RecurringTotal 3 takes three slots. Example: documents with totals 1 and 3 give an
            // array of 4. A document with RecurringTotal 0 takes no slot and is never sent.
            var numberOfDocuments = documents.Select(rec => rec.RecurringTotal).Sum();
            prescriptionDocumentsForSend = new PrescriptionDocument[numberOfDocuments];

            foreach (var document in documents)
            {
                // Starts at 1 for each source document and advances only in the multi-part branch,
                // so the parts are numbered 1 to RecurringTotal.
                var recurringIndex = 1;

                // Each clone is one part of a repeat prescription. Clones get fresh identifiers,
                // and the identifier they came from is kept in OriginalIdentifier.
                for (int i = 0; i < document.RecurringTotal; i++)
                {
                    prescriptionDocumentsForSend[documentIndex] = document.Clone();
                    // Keeps the link from each part back to the document it came from, because
                    // Identifier is replaced next.
                    prescriptionDocumentsForSend[documentIndex].OriginalIdentifier = document.Identifier;
                    // Each clone gets its own identifier: a "d4d" prefix and a 6-character
                    // alphanumeric suffix, so parts of the same repeat prescription stay distinct.
                    prescriptionDocumentsForSend[documentIndex].Identifier = "d4d" + Create.AlphaNumericString(6, true, false, false);
                    // Clone() copies the source document, so print output and print-failure text
                    // are cleared here to keep earlier results from carrying over to the new send.
                    prescriptionDocumentsForSend[documentIndex].ElectronicPrint = null;
                    prescriptionDocumentsForSend[documentIndex].ElectronicCanNotDruckMessage = null;
                    // Repeat data is set only when there is more than one part. A single document
                    // keeps RecurringIndex from the clone, and CreateErpPrescription adds repeat
                    // data only when that index is above 0.
                    if (document.RecurringTotal > 1)
                    {
                        // Only parts 1 to 4 get date ranges. For a fifth or later part,
                        // RecurringIndex, dates and RecurringId stay as cloned from the source
                        // document.
                        switch (recurringIndex)
                        {
                            // Example: a document with RecurringTotal 3 yields three clones with
                            // RecurringIndex 1, 2 and 3, each with its own date pair and the
                            // shared RecurringId. CreateErpPrescription then sends the ratios 1/3,
                            // 2/3 and 3/3.
                            case 1:
                                prescriptionDocumentsForSend[documentIndex].RecurringIndex = recurringIndex;
                                prescriptionDocumentsForSend[documentIndex].RecurringTotal = document.RecurringTotal;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateFrom = document.RecurringDateFrom1;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateTo = document.RecurringDateTo1;
                                prescriptionDocumentsForSend[documentIndex].RecurringId = document.RecurringId;
                                break;
                            // Part 2 uses the second date pair. RecurringTotal and RecurringId are
                            // copied the same way in each case.
                            case 2:
                                prescriptionDocumentsForSend[documentIndex].RecurringIndex = recurringIndex;
                                prescriptionDocumentsForSend[documentIndex].RecurringTotal = document.RecurringTotal;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateFrom = document.RecurringDateFrom2;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateTo = document.RecurringDateTo2;
                                prescriptionDocumentsForSend[documentIndex].RecurringId = document.RecurringId;
                                break;
                            case 3:
                                prescriptionDocumentsForSend[documentIndex].RecurringIndex = recurringIndex;
                                prescriptionDocumentsForSend[documentIndex].RecurringTotal = document.RecurringTotal;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateFrom = document.RecurringDateFrom3;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateTo = document.RecurringDateTo3;
                                prescriptionDocumentsForSend[documentIndex].RecurringId = document.RecurringId;
                                break;
                            // Part 4 is the last part that has its own date fields on the source
                            // document.
                            case 4:
                                prescriptionDocumentsForSend[documentIndex].RecurringIndex = recurringIndex;
                                prescriptionDocumentsForSend[documentIndex].RecurringTotal = document.RecurringTotal;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateFrom = document.RecurringDateFrom4;
                                prescriptionDocumentsForSend[documentIndex].RecurringDateTo = document.RecurringDateTo4;
                                prescriptionDocumentsForSend[documentIndex].RecurringId = document.RecurringId;
                                break;
                        }
                        // Advanced only here, so for a single document recurringIndex stays at 1
                        // and is not read.
                        recurringIndex++;
                    }
                    // Example: totals 1 and 3 put the first document in slot 0 and the three parts
                    // of the second document in slots 1, 2 and 3.
                    documentIndex++;
                }
            }

            // Sending runs in place on the clones: access codes, task ids and bundles are written
            // into this same array. A non-empty errorMessage means no PDF is made.
            SendERecipe(galsavanBaseBundlePvsGalsavan, ref prescriptionDocumentsForSend, ref errorMessage, showPopup, closePopup);
            if (!errorMessage.IsNullOrEmpty())
            {
                // On this return the array still holds the clones as far as they got. Each clone
                // built before the failure keeps its ElectronicAccessCode, and none has a task id
                // or bundle yet.
                return;
            }

            // A PDF failure does not count as a send failure. CreatePdf puts the message on each
            // document and clears errorMessage, so the caller sees success once the prescriptions
            // have been sent.
            CreatePdf(prescriptionDocumentsForSend, ref errorMessage);
        }

        /// <summary>
        /// Builds one patient printout for the whole batch and gives the same byte array to every
        /// document. On failure it stores a German message on each document instead and clears
        /// errorMessage.
        /// </summary>
        private static void CreatePdf(PrescriptionDocument[] prescriptionDocumentsForSend, ref string errorMessage)
        {
            // One request covers every document in the batch. Each entry carries the transmitted
            // bundle text, the access code as EasytiDocumentUUID and the task id as Filename, all
            // written by SendERecipe. PdfStatelessDocument rethrows non-REST exceptions, so those
            // leave SendStatelessDocuments even after a successful send.
            var result = PdfStatelessDocument(

                            prescriptionDocumentsForSend.Select(elem => new TiDocumentWithContent
                            {
                                Content = elem.ElectronicBundle.ToUnicodeString(),
                                DocState = TiDocState.KBV_ERP_OUTCOME_BUNDLE,
                                DocType = TiDocType.KBV_ERPBundle,
                                EasytiDocumentUUID = elem.ElectronicAccessCode,
                                Filename = elem.ElectronicTaskId
                            }).ToArray(),
                            out errorMessage

                    );

            // An empty errorMessage here means PdfStatelessDocument got a byte array back.
            if (errorMessage.IsNullOrEmpty())
            {
                // Every document references the same printout bytes, so one print covers the whole
                // batch.
                prescriptionDocumentsForSend.ForEach(item => item.ElectronicPrint = result);
            }
            else
            {
                // Wraps the server's message between a heading and a closing sentence saying that
                // the printout cannot be printed.
                var eRecipeCanNotDruckMessage = "Beim Versuch, ein E-Rezept Patientenausdruck zu erstellen, hat easyTI folgende " +
                                                "Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine +
                                                 errorMessage + Environment.NewLine + Environment.NewLine +
                                                "Der Patientenausdruck kann nicht gedruckt werden.";
                prescriptionDocumentsForSend.ForEach(item => item.ElectronicCanNotDruckMessage = eRecipeCanNotDruckMessage);
                // Cleared on purpose so a failed printout does not turn a sent prescription into a
                // failed send.
                errorMessage = null;
            }
        }

        /// <summary>
        /// Runs three stages in a fixed order: build every document, sign them all in one call,
        /// then transmit the signed set. The first stage with errors writes errorMessage and
        /// returns. Earlier stages stay in place and nothing is rolled back.
        /// </summary>
        private static void SendERecipe(GalsavanBaseBundlePvsGalsavan galsavanBaseBundlePvsGalsavan, ref PrescriptionDocument[] prescriptionDocumentsForSend, ref string errorMessage, System.Action showPopup = null, System.Action closePopup = null)
        {
            // Holds the build result for one document at a time and is overwritten in each pass of
            // the loop.
            TiResult<TiDocumentWithContent> tiResult = null;
            // Holds the signing result first, and the transmit result then replaces it.
            TiResults<TiDocumentWithContent> tiResults = null;
            // Parallel to prescriptionDocumentsForSend, so index i in both arrays refers to the
            // same prescription.
            var documentWithContents = new TiDocumentWithContent[prescriptionDocumentsForSend.Length];

            // Documents are built one at a time. If one fails the loop stops, and nothing is
            // signed or sent even when earlier documents were built.
            for (int i = 0; i < prescriptionDocumentsForSend.Length; i++)
            {
                // One server call per document. GetErpEntireDocument reports REST failures through
                // Errors, so only other exceptions leave this method, for example mapping
                // exceptions from CreateErpEntireDocument.
                tiResult = GetErpEntireDocument(CreateErpEntireDocument(prescriptionDocumentsForSend[i], galsavanBaseBundlePvsGalsavan));
                if (tiResult.Errors.Any())
                {
                    errorMessage = "Beim Versuch, ein E-Rezept zu erstellen hat easyTI folgende";
                    if (tiResult.Errors.Count() == 1)
                    {
                        errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                    }
                    else
                    {
                        errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                    }
                    errorMessage += CreateErrorMessageFromTiErrors(tiResult.Errors);
                    return;
                }
                // The built content returned by the server, not the local document, is what gets
                // signed.
                documentWithContents[i] = tiResult.Data;
                // The UUID is kept as ElectronicAccessCode because it is the only key used to
                // match transmit results back to their documents below.
                prescriptionDocumentsForSend[i].ElectronicAccessCode = documentWithContents[i].EasytiDocumentUUID;
            }

            // The popup is shown only around signing. PIN entry or card use on the connector can
            // happen at this step.
            if (showPopup is not null)
            {
                showPopup();
            }

            // All built documents go to signing in one request. REST failures come back as Errors
            // from SignStatelessDocuments.
            tiResults = SignStatelessDocuments(documentWithContents);

            // closePopup runs only when signing returns. A non-REST exception thrown by signing
            // skips it and leaves the popup open.
            if (closePopup is not null)
            {
                closePopup();
            }

            // After a signing failure every clone keeps its access code, and nothing is
            // transmitted.
            if (tiResults.Errors.Any())
            {
                errorMessage = "Beim Versuch, ein E-Rezept zu signieren hat easyTI folgende";
                if (tiResults.Errors.Count() == 1)
                {
                    errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                }
                errorMessage += CreateErrorMessageFromTiErrors(tiResults.Errors);
                return;
            }

            // Only the signed documents returned by signing are transmitted, not the unsigned ones
            // built earlier.
            tiResults = TransmitStatelessDocument(tiResults.Data);
            // Failing here means signing succeeded, but no task ids or bundles are written back.
            if (tiResults.Errors.Any())
            {
                errorMessage = "Beim Versuch, ein E-Rezept zu senden hat easyTI folgende";
                if (tiResults.Errors.Count() == 1)
                {
                    errorMessage += " Fehlermeldung ausgegeben:" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    errorMessage += " Fehlermeldungen ausgegeben:" + Environment.NewLine + Environment.NewLine;
                }
                errorMessage += CreateErrorMessageFromTiErrors(tiResults.Errors);
                return;
            }

            foreach (var item in tiResults.Data)
            {
                // Results are matched by UUID, not by position, so their order does not matter. A
                // result with no matching document is skipped, and that document keeps no task id
                // or bundle.
                var index = Array.FindIndex(prescriptionDocumentsForSend, elem => elem?.ElectronicAccessCode == item.EasytiDocumentUUID);
                if (index > -1)
                {
                    // The Filename of the transmit result is stored as the task id and is sent
                    // back as Filename in the PDF request.
                    prescriptionDocumentsForSend[index].ElectronicTaskId = item.Filename;
                    // The transmitted bundle text is stored as bytes and later turned back into
                    // text for the PDF request.
                    prescriptionDocumentsForSend[index].ElectronicBundle = item.Content.ToUnicodeBytes();
                }
            }
        }

        /// <summary>
        /// Each error becomes one block of lines with a trailing newline. An empty list gives an
        /// empty string and a null list throws.
        /// </summary>
        public static string CreateErrorMessageFromTiErrors(List<TiRestResponseError> errors)
        {
            // Example: two errors give two blocks. Each block from TiErrorToString already ends
            // with a newline and another one is appended, so a blank line separates the blocks.
            var result = new StringBuilder();

            foreach (var item in errors)
            {
                result.Append(TiErrorToString(item) + Environment.NewLine);
            }
            return result.ToString();

        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Status, Title and IssueComponent are always written. Code, Source, Detail and validation
        /// entries are added only when present.
        /// </summary>
        private static string TiErrorToString(TiRestResponseError error)
        {
            // Status and Title are written even when unset. The synthetic errors built by the
            // Convert methods fill only Detail, so for them these fields show their default
            // values.
            var result = "Status: \"" + error.Status + "\" Title: \"" + error.Title + "\"" + Environment.NewLine;

            // Code is skipped when it is null or empty, so no empty Code line appears.
            if (!error.Code.IsNullOrEmpty())
            {
                result += "Code: \"" + error.Code + "\"" + Environment.NewLine;
            }

            result += "IssueComponent: \"" + error.IssueComponent.GetDescription() + "\"" + Environment.NewLine;

            // The Source header is written only when at least one of Parameter or Pointer is set,
            // so it never appears empty.
            if (error.Source?.Parameter is not null || error.Source?.Pointer is not null)
            {
                result += "Source:" + Environment.NewLine;
                if (error.Source?.Parameter is not null)
                {
                    result += "\tParameter: \"" + error.Source.Parameter + "\"" + Environment.NewLine;
                }
                if (error.Source?.Pointer is not null)
                {
                    result += "\tPointer: \"" + error.Source.Pointer + "\"" + Environment.NewLine;
                }
            }

            // For errors built from a 401 or an unreadable body, Detail carries the login hint or
            // the raw body, and that text appears here.
            if (!error.Detail.IsNullOrEmpty())
            {
                result += "Detail: \"" + error.Detail + "\"" + Environment.NewLine;
            }

            // "== true" treats a missing ValidationResult as no validation errors.
            if (error.ValidationResult?.Errors.Any() == true)
            {
                result += "ValidationResult:" + Environment.NewLine;
                // Each validation entry writes tab-indented Title and Type lines, plus a Pointer
                // line when Pointer is non-empty.
                foreach (var item in error.ValidationResult.Errors)
                {
                    result += "\tTitle: \"" + item.Title + "\"" + Environment.NewLine;
                    result += $"\tType: \"{item.Type}\"{Environment.NewLine}";
                    if (!item.Pointer.IsNullOrEmpty())
                    {
                        result += "\tPointer: \"" + item.Pointer + "\"" + Environment.NewLine;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The document parameter feeds only Payment. Names, address and insurance come from the
        /// two patient view models on the main window, so both must hold the patient the
        /// prescription is for.
        /// </summary>
        private static TiErpPatient CreateErpPatient(GalsavanBaseBundlePvsGalsavan galsavanBaseBundlePvsGalsavan, PrescriptionDocument document)
        {
            // PrescriptionModel.Patient supplies the insurance id, names, postal code, city and
            // country code. PatientModel.Patient supplies the birthday, gender, street, identifier
            // type and insurance type.
            var prescriptionPatient = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient;
            var patient = Singletons.ViewModels.MainWindow.PatientModel.Patient;
            // A birthday that does not parse falls back to 1900-01-01 rather than failing.
            var dateOfBirth = (patient.Birthday.AsString(PartialDateFormat.YearMonthDay)).ToDateTime("yyyy-MM-dd") ?? new DateTime(1900, 1, 1);
            // Splits the stored street text into street and house number. Each part gets its own
            // length limit below.
            GalsavanConvert.ExtractHouseNumber(patient.Street, out var street, out var houseNumber);
            // The server version decides how BPG and DMP are encoded.
            var isEasyTiVersionSupportsERezeptWorkflow14 = IsEasyTiVersionSupportsERezeptWorkflow14();
            // Text fields pass through Left with a length per field, for example 45 for first and
            // last name and 46 for street, and the null-conditional calls keep null fields null.
            // Enum fields go through the mappers below, which throw on values they do not list.
            return new TiErpPatient
            {
                InsurantId = prescriptionPatient.InsuranceID,
                Title = prescriptionPatient.Title?.Left(20),
                FirstName = prescriptionPatient.FirstNameSingle?.Left(45),
                LastName = prescriptionPatient.LastName?.Left(45),
                NameSuffix = prescriptionPatient.NameSuffix?.Left(20),
                NamePrefixWord = prescriptionPatient.PrefixWord?.Left(20),
                Gender = GetGender(patient.Gender),
                DateOfBirth = dateOfBirth,
                IdentifierType = GetIdentifierType(patient.IdentifierType),
                InsuranceInformation = new TiInsuranceInformation
                {
                    Iknr = prescriptionPatient.Iknr,
                    InsuranceName = galsavanBaseBundlePvsGalsavan?.InsuranceCompanyName ?? patient.InsuranceCompanyName,
                    Bpg = GetBpg(patient.Bpg, isEasyTiVersionSupportsERezeptWorkflow14),
                    Dmp = GetDmp(patient.Dmp, isEasyTiVersionSupportsERezeptWorkflow14),
                    InsuranceType = GetInsuranceType(patient.InsuranceType),
                    InsuranceProvider = GetInsuranceProvider(prescriptionPatient.InsuranceProvider),
                    Wop = (TiWop)prescriptionPatient.Wop.ToInt32OrDefault(),
                    InsuranceDate = new TiPeriod
                    {
                        Start = galsavanBaseBundlePvsGalsavan.InsuranceStartDate,
                        End = galsavanBaseBundlePvsGalsavan.InsuranceEndDate
                    },
                    Payment = document.FreeOfCharge
                },
                Address = new TiAddress
                {
                    Street = street?.Left(46),
                    AddressSuffix = patient.AddressSuffix?.Left(40),
                    HouseNumber = houseNumber?.Left(9),
                    ZipCode = prescriptionPatient.ZipCode?.Left(10),
                    City = prescriptionPatient.City?.Left(40),
                    LandCode = prescriptionPatient.CountryCode?.Left(3)
                }
            };
        }

        /// <summary>
        /// Copies every field from the electronic doctor stamp as it is, with no Left limits,
        /// unlike the patient fields.
        /// </summary>
        private static TiErpOrganization CreateErpOrganization()
        {
            var electronicDoctorStamp = Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp;
            return new TiErpOrganization
            {
                Identifier = electronicDoctorStamp.ElectronicOrganizationIdentifier,
                IdentifierType = electronicDoctorStamp.ElectronicOrganizationIdentifierType,
                Name = electronicDoctorStamp.ElectronicOrganizationName,
                Phone = electronicDoctorStamp.ElectronicOrganizationPhone,
                Fax = electronicDoctorStamp.ElectronicOrganizationFax,
                Email = electronicDoctorStamp.ElectronicOrganizationEmail,
                Address = new TiAddress
                {
                    Street = electronicDoctorStamp.ElectronicOrganizationStreet,
                    HouseNumber = electronicDoctorStamp.ElectronicOrganizationHouseNumber,
                    AddressSuffix = electronicDoctorStamp.ElectronicOrganizationAddressSuffix,
                    ZipCode = electronicDoctorStamp.ElectronicOrganizationZipCode,
                    City = electronicDoctorStamp.ElectronicOrganizationCity,
                    LandCode = electronicDoctorStamp.ElectronicOrganizationLandCode
                }
            };
        }

        /// <summary>
        /// IsIssuing picks the issuing practitioner and false picks the responsible one. The same
        /// stamp and bundle supply both.
        /// </summary>
        private static TiErpPractitioner CreateErpPractitioner(GalsavanBaseBundlePvsGalsavan galsavanBaseBundlePvsGalsavan, bool IsIssuing)
        {
            // Names, title and job title come from the stamp. Identifier type, qualification type
            // and ASV team number come from the bundle, so the stamp and the bundle must describe
            // the same practitioner.
            var electronicDoctorStamp = Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp;
            return new TiErpPractitioner
            {
                Identifier = IsIssuing ? electronicDoctorStamp.ElectronicPractitionerIssuingIdentifier : electronicDoctorStamp.ElectronicPractitionerResponsibleIdentifier,
                IdentifierType = IsIssuing ? GetPractitionerIdentifierType(galsavanBaseBundlePvsGalsavan.PractitionerIssuingIdentifierType) : GetPractitionerIdentifierType(galsavanBaseBundlePvsGalsavan.PractitionerResponsibleIdentifierType),
                Title = IsIssuing ? electronicDoctorStamp.ElectronicPractitionerIssuingTitle : electronicDoctorStamp.ElectronicPractitionerResponsibleTitle,
                FirstName = IsIssuing ? electronicDoctorStamp.ElectronicPractitionerIssuingFirstName : electronicDoctorStamp.ElectronicPractitionerResponsibleFirstName,
                LastName = IsIssuing ? electronicDoctorStamp.ElectronicPractitionerIssuingLastName : electronicDoctorStamp.ElectronicPractitionerResponsibleLastName,
                QualificationType = IsIssuing ? GetQualificationType(galsavanBaseBundlePvsGalsavan.PractitionerIssuingQualificationType) : GetQualificationType(galsavanBaseBundlePvsGalsavan.PractitionerResponsibleQualificationType),
                QualificationJobTitle = IsIssuing ? electronicDoctorStamp.ElectronicPractitionerIssuingQualificationJobTitle : electronicDoctorStamp.ElectronicPractitionerResponsibleQualificationJobTitle,
                AsvTeamnumber = IsIssuing ? galsavanBaseBundlePvsGalsavan.PractitionerIssuingQualificationASVTeamNumber : galsavanBaseBundlePvsGalsavan.PractitionerResponsibleQualificationASVTeamNumber
            };
        }

        /// <summary>
        /// tiInsuranceProvider, insuranceName and iknr are used only for the extra cover block
        /// added at the end.
        /// </summary>
        private static TiErpPrescription CreateErpPrescription(PrescriptionDocument document, TiInsuranceProvider tiInsuranceProvider, string insuranceName, string iknr)
        {
            TiErpPrescription prescription = null;
            // Only the first item is used. A document with no items throws here.
            var item = document.Items.First();
            TiAccident accident = null;
            // Accident flags are checked in order, so an accident wins over a work accident, and
            // that wins over occupational illness.
            if (document.Accident)
            {
                // The accident date text is read with a two-digit-year format, and the
                // null-conditional call keeps an absent date null.
                accident = new TiAccident
                {
                    Type = TiAccidentType._3,
                    AccidentDate = document.AccidentDate?.ToDateTime("dd.MM.yy")
                };

            }
            else if (document.WorkAccident)
            {
                // A work accident also carries the accident place.
                accident = new TiAccident
                {
                    Type = TiAccidentType._4,
                    AccidentPlace = document.AccidentPlace,
                    AccidentDate = document.AccidentDate?.ToDateTime("dd.MM.yy")
                };
            }
            else if (document.OccupationalIllness)
            {
                // Occupational illness carries neither a date nor a place.
                accident = new TiAccident
                {
                    Type = TiAccidentType._2
                };
            }

            TiMedication medication;
            // Free text uses only the text and form fields. The PZN branch reads the package of
            // the first item.
            if (document.IsFreeText)
            {
                medication = new TiFreeTextMedication
                {
                    Text = document.ElectronicFreeText,
                    Form = document.ElectronicFreeTextPharmForm
                };
            }
            else
            {
                // Narcotic prescriptions are sent with category BTM and all others as
                // Arzneimittel. The package name passes through Left(50).
                medication = new TiPznMedication
                {
                    Type = TiMedicationType.PZN,
                    Category = (document.Type == PrescriptionType.Narcotic ? TiMedicationCategory.BTM : TiMedicationCategory.Arzneimittel),
                    Vaccine = document.Vaccine,
                    NormSize = GetNormSize(item.Package.NormSize),
                    Code = item.Package.Pzn,
                    Text = item.Package.Name?.Left(50),
                    Form = item.Package.PharmFormIfa,
                    Amount = new TiRatio
                    {
                        Value = item.Package.PackageItemCount.Value,
                        Unit = item.Package.SizeUnit
                    }
                };
            }

            // Stays null unless the document is one part of a repeat set.
            TiRecurringPrescription recurringPrescription = null;

            // RecurringIndex is above 0 only for parts set in SendStatelessDocuments, so a single
            // document gets no repeat block.
            if (document.RecurringIndex > 0)
            {
                recurringPrescription = new TiRecurringPrescription
                {
                    Ratio = new TiRecurringPrescriptionRatio
                    {
                        Numerator = document.RecurringIndex,
                        Denominator = document.RecurringTotal
                    },
                    Period = new TiPeriod
                    {
                        Start = document.RecurringDateFrom,
                        End = document.RecurringDateTo
                    }
                };
            }

            // AuthoredOn is the local date at build time. For free text, the amount comes from
            // int.Parse on ElectronicFreeTextAmount, which throws on null or non-numeric text;
            // otherwise the item amount is used. SubstitutionAllowed is the inverse of AutIdem.
            prescription = new TiErpPrescription
            {
                AuthoredOn = DateTime.Today,
                Payment = GetPayment(document),
                Emergency = document.Emergency,
                Bvg = document.Bvg,
                Accident = accident,
                Medication = medication,
                RecurringPrescription = recurringPrescription,
                Note = document.ElectronicNote,
                DosageInstruction = item.Dosage.ToElectronicPrescriptionString(),
                Quantity = (document.IsFreeText ? int.Parse(document.ElectronicFreeTextAmount) : item.Amount),
                SubstitutionAllowed = !item.AutIdem
            };


            // Extra cover data is added only for insurance providers _3 and _20, which are the
            // professional association and accident payor cases.
            if (tiInsuranceProvider == TiInsuranceProvider._3 || tiInsuranceProvider == TiInsuranceProvider._20)
            {
                // iknr is sent as the alternative insurance id together with the insurance name.
                prescription.Insurance = new TiIncidentCoverage
                {
                    Type = tiInsuranceProvider,
                    AlternativeInsuranceId = iknr,
                    InsuranceName = insuranceName
                };
            }
            return prescription;
        }

        private static TiErpEntireDocument CreateErpEntireDocument(PrescriptionDocument prescriptionDocument, GalsavanBaseBundlePvsGalsavan galsavanBaseBundlePvsGalsavan)
        {
            // Declared up front and filled in order. attester stays null when there is no
            // responsible practitioner.
            TiErpPatient patient = null;
            TiErpOrganization organization = null;
            TiErpPractitioner practitioner = null;
            TiErpPractitioner attester = null;
            TiErpPrescription prescription = null;

            // Supplies the insurance name, the IK number and ASV, so it must be the same patient
            // that CreateErpPatient reads.
            var currentPatient = Singletons.ViewModels.MainWindow.PatientModel.Patient;

            // Built first because the prescription below takes its insurance provider from this
            // object.
            patient = CreateErpPatient(galsavanBaseBundlePvsGalsavan, prescriptionDocument);
            // Each document gets a new patient Guid.
            patient.Guid = Create.Guid(GuidFormat.D);

            organization = CreateErpOrganization();

            practitioner = CreateErpPractitioner(galsavanBaseBundlePvsGalsavan, true);

            if (galsavanBaseBundlePvsGalsavan.HasPractitionerResponsible)
            {
                attester = CreateErpPractitioner(galsavanBaseBundlePvsGalsavan, false);
            }

            // Falls back to the prescription model's insurance company when the patient has no
            // insurance company name.
            var insuranceName = currentPatient.InsuranceCompanyName ?? Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.InsuranceCompany;

            // Reusing the already mapped provider keeps the cover check in CreateErpPrescription
            // in line with the patient's insurance data.
            prescription = CreateErpPrescription(prescriptionDocument, patient.InsuranceInformation.InsuranceProvider, insuranceName, currentPatient.IkNrForRecipe);

            return new TiErpEntireDocument()
            {
                Attester = attester,
                Asv = GetAsv(currentPatient.Asv),
                MedicationRequest = prescription,
                Organization = organization,
                Patient = patient,
                Practitioner = practitioner

            };
        }

        /// <summary>
        /// Non-REST exceptions are not caught here and propagate to the caller.
        /// </summary>
        private static TiResult<TiDocumentWithContent> GetErpEntireDocument(TiErpEntireDocument tiErpEntireDocument)
        {
            try
            {
                // Every read of TiClient in multi-BSNR mode builds a new client, so this log line
                // alone creates two.
                Log.Write(LogEntrySeverity.Information, LogEntrySource.Ti, LogEntryType.General, "OrganizationByTelematikId TiClient.Url " + TiClient.BaseUrl + " TiClient.Username " + TiClient.ConnectionData.Username + "  ");
                return TiClient.CreateErpEntireDocument(tiErpEntireDocument);
            }
            catch (RestException restException)
            {
                return ConvertRestExceptionToTiResultTiDocumentWithContent(restException);
            }
        }

        /// <summary>
        /// Callers read signing failures from Errors instead of catching them. Exceptions of other
        /// types propagate.
        /// </summary>
        private static TiResults<TiDocumentWithContent> SignStatelessDocuments(TiDocumentWithContent[] tiDocumentWithContent)
        {
            try
            {
                return TiClient.SignStatelessDocuments(tiDocumentWithContent);
            }
            catch (RestException restException)
            {
                return ConvertRestExceptionToTiResultsTiDocumentWithContent(restException);
            }
        }

        /// <summary>
        /// Same pattern as signing: REST failures become Errors in the result.
        /// </summary>
        private static TiResults<TiDocumentWithContent> TransmitStatelessDocument(TiDocumentWithContent[] tiDocumentWithContent)
        {
            try
            {
                return TiClient.TransmitStatelessDocuments(tiDocumentWithContent);
            }
            catch (RestException restException)
            {
                return ConvertRestExceptionToTiResultsTiDocumentWithContent(restException);
            }
            catch (Exception)
            {
                // throw; rethrows the same exception with its original stack trace, so non-REST
                // failures reach the caller of SendERecipe.
                throw;
            }
        }

        /// <summary>
        /// Null with errorMessage set means the REST call failed. A byte array with errorMessage
        /// null means success.
        /// </summary>
        private static byte[] PdfStatelessDocument(TiDocumentWithContent[] tiDocumentWithContent, out string errorMessage)
        {
            try
            {
                // Set before the call so that errorMessage is assigned on the success path, as an
                // out parameter requires.
                errorMessage = null;
                return TiClient.PdfStatelessDocument(tiDocumentWithContent);
            }
            catch (RestException restException)
            {
                // Unlike the Convert methods that return result objects, this gives a plain
                // string: the login hint, the raw body or the formatted errors.
                errorMessage = ConvertRestExceptionToTiResultsString(restException);
                return null;
            }
            catch (Exception)
            {
                // Non-REST failures leave here without a message, so the step in CreatePdf that
                // clears errorMessage does not apply to them.
                throw;
            }
        }

        /// <summary>
        /// Returns the client's string answer. A null BSNR skips the call, and any failure returns
        /// null without logging.
        /// </summary>
        public static string OrganizationByBsnr(string electronicOrganizationBsnr)
        {
            try
            {
                if (electronicOrganizationBsnr == null)
                {
                    return null;
                }

                return TiClient.OrganizationByBsnr(electronicOrganizationBsnr);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds its own client from the passed entry, as SaveOrganization does, so the lookup
        /// does not depend on TIEntryModel or the BSNR mode.
        /// </summary>
        public static TiOrganization OrganizationByTelematikId(string telematikId, TIEntryModel tiEntryModel)
        {
            try
            {
                if (telematikId == null)
                {
                    return null;
                }

                Log.Write(LogEntrySeverity.Information, LogEntrySource.Ti, LogEntryType.General, "OrganizationByTelematikId Url " + tiEntryModel.Url + " Url " + tiEntryModel.UserName + "  ");

                var entryClient = new TiClient(tiEntryModel.Url, new TiConnectionData(tiEntryModel.UserName, tiEntryModel.Password));

                return entryClient.OrganizationByTelematikId(telematikId);

            }
            catch (Exception ex)
            {
                // Unlike the other lookups in this class, a failure is logged at Debug level
                // before null is returned.
                Log.Write(LogEntrySeverity.Debug, LogEntrySource.Generic, LogEntryType.General, "OrganizationByTelematikId");
                Log.Exception(LogEntrySeverity.Debug, LogEntrySource.Generic, ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the TiClient property, so the active BSNR mode chooses the client.
        /// </summary>
        public static TiPractitioner PractitionerByTelematikId(string telematikId)
        {
            try
            {
                if (telematikId == null)
                {
                    return null;
                }

                return TiClient.PractitionerByTelematikId(telematikId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Any unreadable or missing version, or a failed call, counts as unsupported. Only a major
        /// version of 3 or more counts as supported.
        /// </summary>
        public static bool IsEasyTiVersionSupportsERezeptWorkflow14()
        {
            try
            {
                // Asks the server for its version on each call, with nothing cached, and
                // CreateErpPatient calls this once per built document. Version.TryParse needs at
                // least a major and a minor part, so a bare "3" fails and counts as unsupported.
                if (Version.TryParse(TiClient.GetEasyTiVersion(), out var easytiVersion))
                {
                    return easytiVersion.Major >= MinMajorVersionSupportedERezeptWorkflow14;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static TiGender GetGender(PatientGender gender)
        {
            switch (gender)
            {
                // None, Undefined and Unknown all map to TiGender.Undefined. A value outside this
                // list throws.
                case PatientGender.None: return TiGender.Undefined;
                case PatientGender.Male: return TiGender.Male;
                case PatientGender.Female: return TiGender.Female;
                case PatientGender.Diverse: return TiGender.Diverse;
                case PatientGender.Undefined: return TiGender.Undefined;
                case PatientGender.Unknown: return TiGender.Undefined;
                default: throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Covers four providers. Any other value, such as SocialWelfare, throws
        /// InvalidEnumArgumentException.
        /// </summary>
        private static TiPayorType GetPayorType(PatientInsuranceProvider insuranceProvider)
        {
            switch (insuranceProvider)
            {
                case PatientInsuranceProvider.NationalHealthInsurance: return TiPayorType.GKV;
                case PatientInsuranceProvider.PrivateHealthInsurance: return TiPayorType.PKV;
                case PatientInsuranceProvider.ProfessionalAssociation: return TiPayorType.BG;
                case PatientInsuranceProvider.SelfPayor: return TiPayorType.SEL;
                default: throw new InvalidEnumArgumentException();
            }
        }

        private static TiIdentifierType GetIdentifierType(GalsavanIdentifierType identifierType)
        {
            switch (identifierType)
            {
                // Only these three identifier types are mapped. Any other value throws.
                case GalsavanIdentifierType.Kvid: return TiIdentifierType.KVID;
                case GalsavanIdentifierType.Pid: return TiIdentifierType.PID;
                case GalsavanIdentifierType.Kvk: return TiIdentifierType.KVK;
                default: throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// CreateErpPrescription depends on ProfessionalAssociation giving _3 and AccidentPayor
        /// giving _20 to add its extra cover block. Any value not listed throws.
        /// </summary>
        private static TiInsuranceProvider GetInsuranceProvider(PatientInsuranceProvider insuranceProvider)
        {
            switch (insuranceProvider)
            {
                case PatientInsuranceProvider.NationalHealthInsurance: return TiInsuranceProvider._1;
                case PatientInsuranceProvider.PrivateHealthInsurance: return TiInsuranceProvider._2;
                case PatientInsuranceProvider.ProfessionalAssociation: return TiInsuranceProvider._3;
                case PatientInsuranceProvider.SelfPayor: return TiInsuranceProvider._4;
                case PatientInsuranceProvider.SocialWelfare: return TiInsuranceProvider._5;
                case PatientInsuranceProvider.NationalNursingInsurance: return TiInsuranceProvider._6;
                case PatientInsuranceProvider.PrivateNursingInsurance: return TiInsuranceProvider._7;
                case PatientInsuranceProvider.Assistance: return TiInsuranceProvider._10;
                case PatientInsuranceProvider.OtherPayor: return TiInsuranceProvider._12;
                case PatientInsuranceProvider.AccidentPayor: return TiInsuranceProvider._20;
                default: throw new InvalidEnumArgumentException();
            }
        }
        private static TiInsuranceType GetInsuranceType(PatientInsuranceType insuranceType)
        {
            // Only Member, Family and Pensioner are mapped. Any other value throws while the
            // patient is built.
            switch (insuranceType)
            {
                case PatientInsuranceType.Member: return TiInsuranceType.Mitglied;
                case PatientInsuranceType.Family: return TiInsuranceType.Familienmitversicherung;
                case PatientInsuranceType.Pensioner: return TiInsuranceType.Rentner;
                default: throw new  InvalidEnumArgumentException();
            }
        }

        private static TiPractitionerIdentifierType GetPractitionerIdentifierType(GalsavanPractitionerIdentifierType identifierType)
        {
            switch (identifierType)
            {
                // Only ANR and ZANR are mapped. Anything else throws when a practitioner is built.
                case GalsavanPractitionerIdentifierType.ANR: return TiPractitionerIdentifierType.ANR;
                case GalsavanPractitionerIdentifierType.ZANR: return TiPractitionerIdentifierType.ZANR;
                default: throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Billable wins over free of charge. A document that is neither throws.
        /// </summary>
        private static TiPayment GetPayment(PrescriptionDocument document)
        {
            if (document.Billable)
            {
                return TiPayment.Billable;
            }
            else if (document.FreeOfCharge)
            {
                return TiPayment.Free;
            }
            throw new ArgumentException();
        }

        private static TiQualificationType GetQualificationType(GalsavanPractitionerQualificationType qualificationType)
        {
            switch (qualificationType)
            {
                // Unlike the other mappers, an unlisted value falls back to Unspecified instead of
                // throwing.
                case GalsavanPractitionerQualificationType.Unspecified: return TiQualificationType.Unspecified;
                case GalsavanPractitionerQualificationType.Pharmacist: return TiQualificationType.Pharmacist;
                case GalsavanPractitionerQualificationType.Physician: return TiQualificationType.Physician;
                case GalsavanPractitionerQualificationType.Dentist: return TiQualificationType.Dentist;
                case GalsavanPractitionerQualificationType.Psychotherapist: return TiQualificationType.Psychotherapist;
                default: return TiQualificationType.Unspecified;
            }
        }

        private static TiAsv GetAsv(PatientAsv asv)
        {
            // Each listed ASV value maps to exactly one TiAsv member. An unlisted value throws
            // during document building.
            switch (asv)
            {
                case PatientAsv.None: return TiAsv.None;
                case PatientAsv.Asv: return TiAsv.ASV;
                case PatientAsv.DischargeManagement: return TiAsv.ASV_DM;
                case PatientAsv.Tss: return TiAsv.TSS;
                case PatientAsv.SubstitutePrescription: return TiAsv.ASV_DM_TSS;
                case PatientAsv.AsvSubstitutePrescription: return TiAsv.ASV_DM_ASV;
                case PatientAsv.DischargeManagementSubstitutePrescription: return TiAsv.ASV_TSS_DM;
                case PatientAsv.TssSubstitutePrescription: return TiAsv.ASV_TSS_ASV;
                default: throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// A null norm size maps to A. A value not in the list throws.
        /// </summary>
        private static TiNormSize GetNormSize(GalsavanPackageNormSize? normsize)
        {
            // Kh maps to NA and Kp to NB. A value that no case matches falls out of the switch and
            // reaches the throw below.
            if (normsize is not null)
            {
                switch (normsize)
                {
                    case GalsavanPackageNormSize.N1 : return TiNormSize.N1;
                    case GalsavanPackageNormSize.N2 : return TiNormSize.N2;
                    case GalsavanPackageNormSize.N3 : return TiNormSize.N3;
                    case GalsavanPackageNormSize.Kh : return TiNormSize.NA;
                    case GalsavanPackageNormSize.Kp : return TiNormSize.NB;
                }
            }
            else
            {
                return TiNormSize.A;
            }

            throw new InvalidEnumArgumentException();
        }

        /// <summary>
        /// Returns a result in both branches, so callers test Errors.Any(). A 401 or an unreadable
        /// body gives one error, and a readable body gives the server's own list.
        /// </summary>
        private static TiResult<TiDocumentWithContent> ConvertRestExceptionToTiResultTiDocumentWithContent(RestException restException)
        {
            var result = new TiResult<TiDocumentWithContent>();
            if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
            {
                result.Errors.Add(new TiRestResponseError { Detail = errorMessageLogin });
            }
            else
            {
                var resultTiResultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                if (resultTiResultRestResponseError is null)
                {
                    // Used when the body is not a parsable error list: the raw body becomes the
                    // detail text.
                    result.Errors.Add(new TiRestResponseError { Detail = restException.ResponseContent });
                }
                else
                {
                    // Replaces the result's list with the server's list, in the server's order.
                    result.Errors = resultTiResultRestResponseError.Errors;
                }
            }
            return result;
        }

        /// <summary>
        /// Same mapping as the singular variant, used for the multi-document signing and transmit
        /// calls.
        /// </summary>
        private static TiResults<TiDocumentWithContent> ConvertRestExceptionToTiResultsTiDocumentWithContent(RestException restException)
        {
            var result = new TiResults<TiDocumentWithContent>();
            if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
            {
                result.Errors.Add(new TiRestResponseError { Detail = errorMessageLogin });
            }
            else
            {
                var resultTiResultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                if (resultTiResultRestResponseError is null)
                {
                    result.Errors.Add(new TiRestResponseError { Detail = restException.ResponseContent });
                }
                else
                {
                    result.Errors = resultTiResultRestResponseError.Errors;
                }
            }
            return result;
        }

        private static string ConvertRestExceptionToTiResultsString(RestException restException)
        {
            string result = null;
            if (restException.ResponseStatusCode == (int)HttpStatusCode.Unauthorized)
            {
                result = errorMessageLogin;
            }
            else
            {
                var resultTiResultRestResponseError = TryGetTiResultRestResponseError(restException.ResponseContent);
                if (resultTiResultRestResponseError is null)
                {
                    // The raw response body is returned as the message text, and it may be empty.
                    result = restException.ResponseContent;
                }
                else
                {
                    result = CreateErrorMessageFromTiErrors(resultTiResultRestResponseError.Errors);
                }
            }
            return result;

        }

        /// <summary>
        /// Returns null instead of throwing when the content does not parse, and when it parses
        /// without an error list.
        /// </summary>
        public static TiResultRestResponseError TryGetTiResultRestResponseError(string content)
        {
            // Any exception from deserialization, such as one for malformed JSON, gives null.
            try
            {
                var error = JSerialize.Deserialize<TiResultRestResponseError>(content);
                // A body that parses but has no Errors list counts as unreadable, which sends
                // callers to their raw-message fallback.
                return error?.Errors == null ? null : error;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a single error object and checks none of its fields. Any exception gives null.
        /// </summary>
        public static TiRestResponseError TryGetRestResponseError(string content)
        {
            try
            {
                return JSerialize.Deserialize<TiRestResponseError>(content);
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
