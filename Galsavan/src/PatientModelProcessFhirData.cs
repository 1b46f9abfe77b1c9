/*
 * Turns a FHIR bundle into prescription documents and a medication plan on the main window's
 * PrescriptionModel. Medication requests are grouped so that each group becomes one prescription
 * document. With no requests, each medication becomes its own private document, and its type is
 * then worked out from data service lookups. Products are fetched once by PZN and shared with the
 * local helper AddMedicationToPrescription. Document references then go down either an EMP
 * decoding path or a medication-list decoding path, and each path clears the current plan before
 * filling it.
 */
using System;
using System.Collections.Generic;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Data;
using ValbeRia.Fhir.Entities.Stu3;
using System.Linq;
using ZalvoVel.UI.Controls;
using ValbeRia;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.Base;
using ValbeRia.Logging;
using Log = ValbeRia.Logging.Log;

namespace Galsavan
{
    public sealed partial class PatientModel : ObservableObject
    {
        /// <summary>
        /// Does nothing when the bundle holds no medications, medication requests or document
        /// references. Existing prescription documents are replaced only when medications or
        /// requests are present.
        /// </summary>
        public void ProcessFhirData(GalsavanBundlePvsGalsavan fhirData)
        {
            if (fhirData.GalsavanMedications.Any() || fhirData.GalsavanMedicationRequests.Any() || fhirData.GalsavanDocumentReferences.Any())
            {
                if (fhirData.GalsavanMedications.Any() || fhirData.GalsavanMedicationRequests.Any())
                {
                    // PZNs of all medications, with nulls dropped. They are looked up once with
                    // the IK number of the first insurance company in the selected group. If that
                    // chain yields null, Convert.ToInt32 turns it into 0.
                    var pznList = fhirData.GalsavanMedications.Select(m => m.Pzn).ExceptNull().ToArray();
                    // With no PZN the data service is not called, and the collection is empty, so
                    // every medication falls through to a free-text item.
                    GalsavanProductCollection products = pznList.Any()
                                   ? Singletons.Session.DataServiceClient.GetProductsByPzn(pznList, Convert.ToInt32(SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr))
                                   : new();

                    // The documents are rebuilt from scratch, so any earlier prescriptions in the
                    // model are lost even if no new document is added.
                    Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear();

                    // Handle MedicationRequests
                    if (fhirData.GalsavanMedicationRequests.Any())
                    {
                        // One document per GroupIdentifier; requests with a null identifier share
                        // one group. Everything below reads the group's first request, so flags on
                        // later requests in a group are ignored.
                        foreach (var medicationRequests in fhirData.GalsavanMedicationRequests.GroupBy(m => m.GroupIdentifier).Select(m => m.ToArray()))
                        {
                            // InsuredPrivate splits on the Hmv flag: true gives InsuredAuxiliary,
                            // false or null gives Insured. Any type not listed falls back to
                            // Green.
                            var prescriptionType = medicationRequests.First().Type switch
                            {
                                GalsavanMedicationRequestType.InsuredPrivate => medicationRequests.First().Hmv == true ? PrescriptionType.InsuredAuxiliary : PrescriptionType.Insured,
                                GalsavanMedicationRequestType.Narcotic => PrescriptionType.Narcotic,
                                GalsavanMedicationRequestType.Thalidomide => PrescriptionType.Thalidomide,
                                GalsavanMedicationRequestType.Private => PrescriptionType.Private,
                                _ => PrescriptionType.Green
                            };

                            var prescriptionDocument = new PrescriptionDocument(prescriptionType) { Identifier = medicationRequests.First().Identifier };

                            #region BMP-4d - BMP-26

                            // Each nullable flag becomes false when the request leaves it unset.
                            prescriptionDocument.FreeOfCharge = medicationRequests.First().ChargeFree ?? false;
                            prescriptionDocument.Accident = medicationRequests.First().Accident ?? false;
                            prescriptionDocument.WorkAccident = medicationRequests.First().WorkAccident ?? false;
                            // The work accident date is kept as an invariant two-digit day, month
                            // and year string, or null when absent.
                            prescriptionDocument.AccidentDate = medicationRequests.First().WorkAccidentDate?.ToStringInvariant("dd.MM.yy");
                            prescriptionDocument.AccidentPlace = medicationRequests.First().WorkAccidentPlace;
                            prescriptionDocument.Bvg = medicationRequests.First().BVG ?? false;
                            prescriptionDocument.Auxiliary = medicationRequests.First().Hmv ?? false;
                            prescriptionDocument.Vaccine = medicationRequests.First().Vaccine ?? false;
                            prescriptionDocument.Consultation = medicationRequests.First().ConsultationHoursRequired ?? false;
                            prescriptionDocument.Justification = medicationRequests.First().DutyToGiveReasons ?? false;
                            prescriptionDocument.Emergency = medicationRequests.First().Noctu ?? false;

                            #endregion

                            // Process medications for this request
                            foreach (var medication in fhirData.GalsavanMedications.Where(m => medicationRequests.Any(mr => mr.MedicationReferenceId == m.Id)))
                            {
                                // The substitution argument is true only when the matching
                                // request's SubstitutionAllowed is exactly false, since a null
                                // bool? compares unequal to false. The quantity goes through
                                // ToString and ToInt32OrDefault with fallback 1; a null quantity
                                // stays null, so the item keeps its default count.
                                AddMedicationToPrescription(prescriptionDocument, medication,
                                    false == medicationRequests.Where(mr => mr.Id == medication.RequestReferenceId)?.First().SubstitutionAllowed, 
                                    medicationRequests.First(mr => mr.Id == medication.RequestReferenceId).DispenseRequestQuantityValue?.ToString().ToInt32OrDefault(1));
                            }

                            // A group that produced no items and is not free text is dropped
                            // rather than added as an empty prescription.
                            if (prescriptionDocument.Items.Any() || prescriptionDocument.IsFreeText)
                            {
                                Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Add(prescriptionDocument);
                            }
                        }
                    }
                    else
                    {
                        // Handle MedicationReference List
                        foreach (var medication in fhirData.GalsavanMedications)
                        {
                            // Without requests there is no type information, so each medication
                            // starts as a private document with substitution allowed and a count
                            // of 1.
                            var prescriptionDocument = new PrescriptionDocument(PrescriptionType.Private);
                            AddMedicationToPrescription(prescriptionDocument, medication, false, 1);

                            // Only documents built from a known product get their type recomputed;
                            // free-text documents stay private.
                            if (prescriptionDocument.IsFreeText == false)
                            {
                                // Same PZN match as in AddMedicationToPrescription, repeated to
                                // get the product id for the detail lookups.
                                var product = products.FirstOrDefault(m => m.Packages.Any(p => p.Pzn == medication.Pzn));
                                if (product is not null)
                                {
                                    // Fetches the thin product and the exact package. The query
                                    // uses the IK number, the user's business unit BSNR, and the
                                    // selected LANR or Lanr1. It also applies the sample-package
                                    // search setting. Only the first result of each lookup is
                                    // used.
                                    var singleProduct = Singletons.Session.DataServiceClient.GetThinProductsById(
                                                            [product.Id],
                                                            Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr),
                                                            Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr,
                                                            Singletons.Session.Current.User?.SelectedLanr ?? Singletons.Session.Current.User?.Lanr1,
                                                            Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
                                    var singleProductPackage = Singletons.Session.DataServiceClient.GetPackagesByPzn( [medication.Pzn],
                                                            Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr),
                                                            Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

                                    // GetPrescriptionType sets the document type and the types the
                                    // single item may take. ValidTypes goes on the first item
                                    // because this document holds only one.
                                    PrescriptionModel.GetPrescriptionType(product, singleProduct, singleProductPackage, out var prescriptionType, out var validTypes);
                                    prescriptionDocument.Type = prescriptionType;
                                    prescriptionDocument.Items.First().ValidTypes = validTypes;
                                }
                            }
                            // Every medication yields a document here, whether or not a product
                            // matched.
                            Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Add(prescriptionDocument);
                        }
                    }

                    // A local function, so it reads the products collection fetched above. It
                    // appends exactly one item to the document.
                    void AddMedicationToPrescription(PrescriptionDocument prescriptionDocument, GalsavanMedication medication,
                                           bool substitutionNotAllowed, int? dispenseRequestQuantityValue)
                    {
                        // A product matches when any of its packages carries the medication's PZN;
                        // the first such product wins.
                        var product = products.FirstOrDefault(m => m.Packages.Any(p => p.Pzn == medication.Pzn));
                        if (product is not null)
                        {
                            prescriptionDocument.AddItem(product);
                            var lastItem = prescriptionDocument.Items.Last();
                            // Stores the inverse of the flag passed in.
                            lastItem.SubstitutionAllowed = substitutionNotAllowed == false;
                            // A null quantity keeps the count that AddItem set. Any other value is
                            // taken as given, with no range check on this path.
                            if (dispenseRequestQuantityValue is not null)
                            {
                                lastItem.PackageQuantity.PackageCount = dispenseRequestQuantityValue ?? 1;
                            }
                        }
                        else
                        {
                            // With no product match, a free-text item is built from name and
                            // dosage form. Missing parts become empty and the result is trimmed,
                            // so a name with no dosage form gives just the name.
                            prescriptionDocument.AddItem($"{medication.Name ?? string.Empty} {medication.DosageForm ?? string.Empty}".Trim());
                            var lastItem = prescriptionDocument.Items.Last();

                            // A free-text count is accepted only from 1 to 10; for example a
                            // quantity of 12 or 0 leaves the default count.
                            if (dispenseRequestQuantityValue is > 0 and <= 10)
                            {
                                lastItem.PackageQuantity.PackageCount = dispenseRequestQuantityValue ?? 1;
                            }
                        }
                    }
                }
                // The EMP path is chosen if any document reference carries the EMP type coding.
                // Otherwise the medication-list path runs instead.
                if (fhirData.GalsavanDocumentReferences.Any(m => m.Type?.Coding?.Any(c => c.System == "https://gematik.de/fhir/emp/CodeSystem/DocumentTypeCS" && c.Code == "EMP") == true))
                {
                    // Collects the PDF attachments of the EMP-coded references. A title is kept
                    // if, after WhereIsLetterOrDigit and lowercasing, it equals one of the three
                    // names. The match is case-insensitive only through the ToLower step.
                    var medPlanContentItems = fhirData.GalsavanDocumentReferences
                              .Where(m => m.Type?.Coding?.Any(c => c.System == "https://gematik.de/fhir/emp/CodeSystem/DocumentTypeCS" && c.Code == "EMP") == true)
                              .SelectMany(m => m.Content?.Select(c => c.Attachment) ?? [])
                              .Where(c => c?.ContentType == "application/pdf"
                                     && (string.Compare((c.Title ?? "").WhereIsLetterOrDigit().ToLower(), "emplette", StringComparison.Ordinal) == 0
                                         || string.Compare((c.Title ?? "").WhereIsLetterOrDigit().ToLower(), "emp", StringComparison.Ordinal) == 0
                                         || string.Compare((c.Title ?? "").WhereIsLetterOrDigit().ToLower(), "einheitlicheredruckmetadatenplan", StringComparison.Ordinal) == 0))
                              .ToArray();

                    // With no matching attachment, the existing medication plan is left untouched.
                    if (medPlanContentItems.Any())
                    {
                        GalsavanMedPlan emedplan = null;
                        string[] notFoundPzns = [];

                        try
                        {
                            // All attachment payloads are decoded together, with null data passed
                            // as an empty string. On an exception, emedplan stays null and
                            // notFoundPzns stays empty.
                            emedplan = Singletons.Session.DataServiceClient.DecodeEMedPlan(medPlanContentItems.Select(c => c.Data ?? "").ToArray(), out notFoundPzns);
                        }
                        catch (Exception ex)
                        {
                            { Log.Write(LogEntrySeverity.Warning, LogEntrySource.Scanner, LogEntryType.Parse, "Exception caught while retrieving EMedPlan from FHIR."); Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Scanner, ex); };
                        }

                        // The plan is cleared before the null check, so a failed decode leaves an
                        // empty plan behind the error dialog.
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();

                        if (emedplan == null)
                        {
                            Dialog.Error("Der vom Primärsystem übermittelte Medikationsplan konnte nicht gelesen werden.");
                            // Returning here ends the whole method; the prescription documents
                            // built above stay in place.
                            return;
                        }

                        if (notFoundPzns.Any())
                        {
                            // Lists each missing PZN on its own line as "PZN: value" but still
                            // goes on to load the plan.
                            Dialog.Warning("Scanner", "Folgende PZN's wurden nicht gefunden:\r\n\r\n" + notFoundPzns.Select(m => $"PZN: {m}").AsMultilineString());
                        }

                        // Entries from all blocks are passed in block order to
                        // UpdateMedPlanFromDataService, which fills the cleared plan.
                        emedplan.Blocks.SelectMany(m => m.Entries).ForEach(Singletons.ViewModels.MainWindow.PrescriptionModel.UpdateMedPlanFromDataService);
                        // Only the EMP path copies the plan identification and the patient print
                        // indicators; the medication-list path below loads entries only.
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Identification = emedplan.Identification;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpWeightIndicator = emedplan.Patient.EmpWeightIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpHeightIndicator = emedplan.Patient.EmpHeightIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpCreatinineValuePressureIndicator = emedplan.Patient.EmpCreatinineValuePressureIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpAllergiesAndIntolerancesIndicator = emedplan.Patient.EmpAllergiesAndIntolerancesIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpPregnancyIndicator = emedplan.Patient.EmpPregnancyIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpBreastfeedingIndicator = emedplan.Patient.EmpBreastfeedingIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpParameterFreeTextPrintIndicator = emedplan.Patient.EmpParameterFreeTextPrintIndicator;
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpPrintIndicatorGender = emedplan.Patient.EmpPrintIndicatorGender;
                    }
                }
                else
                {
                    // Takes PDF attachments from references coded as medication-list. Unlike the
                    // EMP path, it applies no title filter.
                    var medPlanContentItems = fhirData.GalsavanDocumentReferences
                        .Where(m => m.Type?.Coding?.Any(c => c.System == "https://gematik.de/fhir/Documenttype" && c.Code == "medication-list") == true)
                        .SelectMany(m => m.Content?.Select(c => c.Attachment) ?? [])
                        .Where(c => c?.ContentType == "application/pdf")
                        .ToArray();

                    if (medPlanContentItems.Any())
                    {
                        GalsavanMedPlan medPlan = null;
                        string[] notFoundPzns = [];

                        try
                        {
                            // Same error handling as the EMP path: a failure is logged and medPlan
                            // stays null.
                            medPlan = Singletons.Session.DataServiceClient.DecodeMedPlan(medPlanContentItems.Select(c => c.Data ?? "").ToArray(), out notFoundPzns);
                        }
                        catch (Exception ex)
                        {
                            { Log.Write(LogEntrySeverity.Warning, LogEntrySource.Scanner, LogEntryType.Parse, "Exception caught while retrieving MedPlan from FHIR."); Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Scanner, ex); };
                        }

                        // As above, the plan is cleared even when decoding failed.
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();

                        if (medPlan is null)
                        {
                            Dialog.Error("Der vom Primärsystem übermittelte Medikationsplan konnte nicht gelesen werden.");
                            return;
                        }

                        if (notFoundPzns.Any())
                        {
                            Dialog.Warning("Scanner", "Folgende PZN's wurden nicht gefunden:\r\n\r\n" + notFoundPzns.Select(m => $"PZN: {m}").AsMultilineString());
                        }

                        // Fills the plan from the decoded entries; identification and patient data
                        // keep the values left by MedPlanClear.
                        medPlan.Blocks.SelectMany(m => m.Entries).ForEach(Singletons.ViewModels.MainWindow.PrescriptionModel.UpdateMedPlanFromDataService);
                    }
                }
            }
        }
    }
}
