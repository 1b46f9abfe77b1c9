/*
 * Transfers a patient context received as FHIR data into the main window's prescription model:
 * accident presets, prescription documents, a medication plan and, in a cancellation start-up
 * context, a cancellation popup. Medication requests are grouped by identifier into at most one
 * document per group, whose type and flags come from the group's first request and whose items
 * come from matching PZN, DiGA and free-text medications. Without requests, each PZN and free text
 * becomes its own private document, and PZN documents may get their type from
 * PrescriptionModel.GetPrescriptionType. Medication plan content is decoded by the data service
 * client, with an electronic plan taking precedence over a plain one. All state is read from and
 * written to shared singletons, and SMC-B cards load asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Xml;
using Galsavan.Logic;
using Galsavan.Logic.Terminplanung;
using Galsavan.Models.Ti;
using Galsavan.ViewModels;
using Galsavan.Views;
using ObnoNix.Dialog;
using ObnoNix.Extensions;
using ObnoNix.Model;
using ObnoNix.Model.TiFhir.Operation;
using ObnoNix.Model.ViewState;
using ObnoNix.UI;
using ObnoNix.UI.Controls;
using ObnoNix.UI.Controls.Emp;
using ObnoNix.ViewModel;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using ZalvoVel.Entities;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Data;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.Base;
using ValbeRia.Fhir.Entities.R4;
using ValbeRia.Fhir.Exception;
using ValbeRia.Logging;
using ValbeRia.UI.Navigation;
using GalsavanTerprm.Entities;

namespace Galsavan
{
	#region PatientModel

	/// <summary>
	///     Patientenbezogene Daten.
	/// </summary>
	public sealed partial class PatientModel : ObservableObject
	{
		#region public void SetFhir(GalsavanPatientContext fhir)

		/// <summary>
		///     Setzt Patientenbezogene Werte gemäß FHIR-Daten.
		/// </summary>
		/// <param name="fhir">FHIIR-Datencontainer.</param>
		public void SetFhir(GalsavanPatientContext fhir)
		{
			// A null context leaves every model untouched and the method simply returns.
			if (fhir != null)
			{
				// The composition-level accident values become presets on the prescription model
				// before any document is built and has SetPresetAccidentValues called on it.
				Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueIsAccident      = fhir.CompositionIsAccident;
				Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueAccidentDate   = fhir.CompositionAccidentDate;
				Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueAccidentPlace  = fhir.CompositionAccidentPlace;

				// In DiGA mode, only DiGA-type medication requests are kept and all PZN
				// medications are dropped, unless the current user's license is known to be
				// active; a null anywhere in that chain counts as inactive. With the PZNs cleared,
				// the PZN item loop below then finds nothing.
				if (Config.App.IsDigaMode && (Singletons.Session.Current?.User?.UiConfig?.License?.IsActive != true))
				{
					// ToList materialises the filtered requests before the source list is cleared;
					// a lazy query over the same list would yield nothing after Clear.
					List<GalsavanMedicationRequest> galsavanMedicationRequests = fhir
						.GalsavanMedicationRequests
						.Where(galsavanMedicationRequest => galsavanMedicationRequest.Type == GalsavanMedicationRequestType.DigitaleGesundheitsanwendung)
						.ToList();

					fhir.GalsavanMedicationPZNs.Clear();
					fhir.GalsavanMedicationRequests.Clear();
					fhir.GalsavanMedicationRequests.AddRange(galsavanMedicationRequests);
				}

				// Nothing below runs unless PZNs, requests or document references exist, so
				// free-text medications alone never reach the prescription code.
				if (fhir.GalsavanMedicationPZNs.Any() ||
				    fhir.GalsavanMedicationRequests.Any() ||
				    fhir.GalsavanDocumentReferences.Any())
				{
					// Free-text medications are only read inside this branch, which needs at least
					// one PZN or request.
					if (fhir.GalsavanMedicationPZNs.Any() || fhir.GalsavanMedicationRequests.Any())
					{
						// PZN values are filtered through ExceptNull before they are used as the
						// lookup keys for the product query.
						string[] pzns = fhir
							.GalsavanMedicationPZNs
							.Select(entity => entity.PZN)
							.ExceptNull()
							.ToArray();

						// The data service is asked only when PZNs exist; otherwise an empty
						// collection makes later product lookups find nothing. The IKNR comes from
						// the first insurance company in the selected group. With no group
						// selected, the null chain reaches Convert.ToInt32 as null and yields 0,
						// while an empty company list makes First throw.
						GalsavanProductCollection products = pzns.Any()
							? Singletons.Session.DataServiceClient.GetProductsByPzn(pzns, Convert.ToInt32(SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr))
							: new GalsavanProductCollection();

						// Existing prescription documents are replaced only in this branch; a
						// context carrying only document references keeps them.
						Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear();

						if (fhir.GalsavanMedicationRequests.Any())
						{
							// Requests sharing an Identifier form one group and yield at most one
							// document. For example, three requests with identifiers A, A and B
							// give two groups, and the flags for group A come from its first
							// request only.
							foreach (GalsavanMedicationRequest[] medicationRequests in fhir
										 .GalsavanMedicationRequests
										 .GroupBy(entity => entity.Identifier)
										 .Select(entities => entities.ToArray()))
							{
								// The group counts as DiGA when some DiGA medication's reference
								// identifier equals the request identifier itself, not the
								// request's medication reference.
								bool isGalsavanMedicationRequestDiGA = fhir.GalsavanMedicationDigas.Any(diga => diga.MedicationReference.Identifier == medicationRequests.First().Identifier);

								// Kasse requests split three ways: Hmv true gives
								// InsuredAuxiliary, otherwise a DiGA match gives DiGA, otherwise
								// Insured. Any type not listed maps to Green.
								PrescriptionType type = medicationRequests.First().Type switch
								{
									GalsavanMedicationRequestType.Betaeubtes => PrescriptionType.Narcotic,
									GalsavanMedicationRequestType.Thalidomid => PrescriptionType.Thalidomide,
									GalsavanMedicationRequestType.Privat => PrescriptionType.Private,
									GalsavanMedicationRequestType.Kasse => medicationRequests.First().Hmv == true
										? PrescriptionType.InsuredAuxiliary
										: isGalsavanMedicationRequestDiGA ? PrescriptionType.DiGA : PrescriptionType.Insured,
									_ => PrescriptionType.Green
								};

								// Nullable flags of the first request default to false, while
								// IsFhirArtificialInsemination is passed through as is. The
								// thalidomide confirmations can only be true on a Thalidomide
								// document. The accident date is formatted as two-digit day, month
								// and year.
								PrescriptionDocument prescriptionDocument = new PrescriptionDocument(type)
								                                            {
									                                            Identifier          = medicationRequests.First().Identifier,
									                                            FreeOfCharge        = medicationRequests.First().FreeOfCharge ?? false,
									                                            Accident            = medicationRequests.First().Accident ?? false,
									                                            WorkAccident        = medicationRequests.First().WorkAccident ?? false,
									                                            OccupationalIllness = medicationRequests.First().OccupationalIllness ?? false,
									                                            AccidentDate        = medicationRequests.First().AccidentDate?.ToStringInvariant("dd.MM.yy"),
									                                            AccidentPlace       = medicationRequests.First().AccidentPlace,
									                                            Bvg                 = medicationRequests.First().IsBVG ?? false,
									                                            Auxiliary           = medicationRequests.First().Hmv ?? false,
									                                            Vaccine             = medicationRequests.First().Vaccine ?? false,
									                                            Consultation        = medicationRequests.First().ConsultationHoursRequired ?? false,
									                                            Justification       = medicationRequests.First().DutyToGiveReasons ?? false,
									                                            Emergency           = medicationRequests.First().IsEmergencyServicesFee ?? false,
									                                            DosageFlag          = medicationRequests.First().DosageFlag ?? false,
									                                            DosageInstructions           = medicationRequests.First().DosageInstructions,
																				IsFhirArtificialInsemination = medicationRequests.First().ArtificialInsemination,
									                                            ThalidomideConfirmed1        = type == PrescriptionType.Thalidomide && (medicationRequests.First().IsSafetyRegulations       ?? false),
									                                            ThalidomideConfirmed2        = type == PrescriptionType.Thalidomide && (medicationRequests.First().IsInformationsmaterial  ?? false),
									                                            ThalidomideInLabel           = type == PrescriptionType.Thalidomide && (medicationRequests.First().IsInLabel               ?? false),
									                                            ThalidomideOffLabel          = type == PrescriptionType.Thalidomide && (medicationRequests.First().IsOffLabel              ?? false),
								                                            };

								prescriptionDocument.SetPresetAccidentValues();

								// Only PZN medications whose code equals the first request's
								// medication reference code, and whose identifier some request of
								// the group references, become items. That second condition
								// guarantees that the First calls below find a matching request.
								foreach (GalsavanMedicationPZN medication in fhir.GalsavanMedicationPZNs.Where(entity => entity.PZN == medicationRequests.First().MedicationReference.Code && medicationRequests.Any(galsavanMedicationRequest => galsavanMedicationRequest.MedicationReference.Identifier == entity.Identifier)))
								{
									// Substitution counts as not allowed only when
									// SubstitutionAllowed is explicitly false; null and true both
									// give false here. The amount is null when the dispense
									// request or its value is missing.
									bool     substitutionNotAllowed = medicationRequests.Where(galsavanMedicationRequest => galsavanMedicationRequest.MedicationReference.Identifier == medication.Identifier)?.First().SubstitutionAllowed == false;
									int?     amount              = medicationRequests.Where(galsavanMedicationRequest => galsavanMedicationRequest.MedicationReference.Identifier == medication.Identifier)?.First().DispenseRequest?.Value?.ToString().ToInt32OrDefault(1);
									string   dosageInstructions  = medicationRequests.Where(galsavanMedicationRequest => galsavanMedicationRequest.MedicationReference.Identifier == medication.Identifier)?.First().DosageInstructions;
									string   note                = medicationRequests.Where(galsavanMedicationRequest => galsavanMedicationRequest.MedicationReference.Identifier == medication.Identifier)?.First().Note;
									// The dosage mode follows the group's first request:
									// DosageFlag false selects DosageInstruction, while true or
									// null selects FreeText.
									DosageMode dosageMode           = medicationRequests.First().DosageFlag == false ? DosageMode.DosageInstruction : DosageMode.FreeText;

									SetMedicationInformationPZN(prescriptionDocument, medication, substitutionNotAllowed, amount, dosageInstructions, note, dosageMode, products);
								}

								// DiGA medications match on the first request's medication
								// reference identifier, so that request always satisfies the First
								// lookups inside the loop.
								foreach (GalsavanMedicationDiga medicationDiga in fhir.GalsavanMedicationDigas.Where(entity => entity.Identifier == medicationRequests.First().MedicationReference.Identifier))
								{
									bool    substitutionNotAllowed = medicationRequests.Where(x => x.MedicationReference?.Identifier == medicationDiga.Identifier)?.First().SubstitutionAllowed == false;
									int?   amount              = medicationRequests.Where(x => x.MedicationReference?.Identifier == medicationDiga.Identifier)?.First().DispenseRequest?.Value?.ToString().ToInt32OrDefault(1);
									string dosageInstructions  = medicationRequests.Where(x => x.MedicationReference?.Identifier == medicationDiga.Identifier)?.First().DosageInstructions;
									string note                = medicationRequests.Where(x => x.MedicationReference?.Identifier == medicationDiga.Identifier)?.First().Note;

									SetMedicationInformationDiga(prescriptionDocument, medicationDiga, substitutionNotAllowed, amount, dosageInstructions, note);
								}

								// Free-text medications use the same matching as DiGA items and
								// take their dosage mode from the first request's DosageFlag, as
								// PZN items do.
								foreach (GalsavanMedicationFreeText medicationFreeText in fhir.GalsavanMedicationFreeTexts.Where(entity => entity.Identifier == medicationRequests.First().MedicationReference.Identifier))
								{
									int?      amount             = medicationRequests.Where(x => x.MedicationReference.Identifier == medicationFreeText.Identifier)?.First().DispenseRequest?.Value?.ToString().ToInt32OrDefault(1);
									string    dosageInstructions = medicationRequests.Where(x => x.MedicationReference.Identifier == medicationFreeText.Identifier)?.First().DosageInstructions;
									string    note               = medicationRequests.Where(x => x.MedicationReference.Identifier == medicationFreeText.Identifier)?.First().Note;
									DosageMode dosageMode         = medicationRequests.First().DosageFlag == false ? DosageMode.DosageInstruction : DosageMode.FreeText;

									SetMedicationInformationFreeText(prescriptionDocument, medicationFreeText, amount, dosageInstructions, note, dosageMode);
								}

								// A document that received no items and is not in free-text mode
								// is discarded.
								if (prescriptionDocument.Items.Any()||prescriptionDocument.IsFreeText)
								{
									Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Add(prescriptionDocument);
								}
							}
						}
						else
						{
							// Without any requests, each PZN medication becomes its own Private
							// document with amount 1 and free-text dosage. It is added whether or
							// not its type is refined below.
							foreach (GalsavanMedicationPZN medication in fhir.GalsavanMedicationPZNs)
							{
								PrescriptionDocument prescriptionDocument = new PrescriptionDocument(PrescriptionType.Private);

								SetMedicationInformationPZN(prescriptionDocument, medication, false,
									1, null, null, DosageMode.FreeText, products);

								// The type is refined only when SetMedicationInformationPZN left
								// the document out of free-text mode and the product list holds an
								// entry whose Code equals this PZN.
								if (prescriptionDocument.IsFreeText == false)
								{
									GalsavanProduct validDataServiceProduct = products.FirstOrDefault(product => product.Code == medication.PZN);

									if (validDataServiceProduct != null)
									{
										// FHIR Produkt auf Basis der PZN
										GalsavanProduct              VLPProduct    = validDataServiceProduct;
										// Thin product data is loaded for the product's Id with
										// the selected IKNR, business unit, LANR (falling back to
										// Lanr1) and the sample-package setting.
										// GetPrescriptionType takes the first element of that
										// result, and First on the package lookup throws if no
										// package comes back.
										GalsavanProductThin[] VLPThinProducts = Singletons.Session.DataServiceClient.GetThinProductsById(new[] { VLPProduct.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr), Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr, Singletons.Session.Current.User?.SelectedLanr ?? Singletons.Session.Current.User?.Lanr1, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages);
										// FHIR Produkt als Package
										GalsavanProductPackage       VLPPackage    = Singletons.Session.DataServiceClient.GetPackagesByPzn(new[] { medication.PZN }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

										// The derived type replaces Private and the allowed types
										// go to the first item. The accident presets are then
										// applied again under the new type.
										PrescriptionModel.GetPrescriptionType(VLPProduct, VLPThinProducts.First(), VLPPackage, out PrescriptionType prescriptionType, out PrescriptionType[] validTypes);

										prescriptionDocument.Type                    = prescriptionType;
										prescriptionDocument.Items.First().ValidTypes = validTypes;
										prescriptionDocument.SetPresetAccidentValues();
									}
								}

								Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Add(prescriptionDocument);
							}

							// Each free-text medication also becomes its own Private document with
							// no amount, dosage or note. It is added without the item check that
							// applies to request groups.
							foreach (GalsavanMedicationFreeText medicationFreeText in fhir.GalsavanMedicationFreeTexts)
							{
								PrescriptionDocument prescriptionDocument = new PrescriptionDocument(PrescriptionType.Private);

								SetMedicationInformationFreeText(prescriptionDocument, medicationFreeText, null, null, null, DosageMode.FreeText);

								Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Add(prescriptionDocument);
							}
						}
					}

					//
					// Hole den eMP falls bekommen bzw. falls keiner dabei ist frage das Primärsystem.
					//

					if (fhir.GalsavanDocumentReferences.Any(entity => entity.Type == GalsavanDocumentReferenceTypeType.emp))
					{
						// Only the first content item of each electronic plan reference is used,
						// and only when it is JSON or of unknown type.
						GalsavanDocumentReferenceContentItem[] galsavanEMedPlans = fhir.GalsavanDocumentReferences
							.Where(entity => entity.Type == GalsavanDocumentReferenceTypeType.emp)
							.Select(entity => entity.Content.FirstOrDefault())
							.Where(entity => entity != null && (entity.Type == GalsavanDocumentReferenceContentType.application_json || entity.Type == GalsavanDocumentReferenceContentType.unknown))
							.ToArray();

						if (galsavanEMedPlans.Any())
						{
							GalsavanMedPlan medPlan = null;

							// Starts empty so the variable is definitely assigned even when
							// decoding throws; in that case medPlan stays null and the PZN check
							// is never reached.
							string[] notFoundPzns = new string[0];

							try
							{
								// Each content is turned into text and wrapped in a CDATA node
								// whose Data returns that same text, so JsonSerializer sends it as
								// a JSON string literal. For example, {"a":1} becomes "{\"a\":1}".
								medPlan = Singletons.Session.DataServiceClient.DecodeEMedPlan(galsavanEMedPlans
									.Select(galsavanEMedPlan =>
										JsonSerializer.Serialize(new XmlDocument().CreateCDataSection(galsavanEMedPlan.Content.ToUnicodeString()).Data))
									.ToArray(), out notFoundPzns);
							}
							catch (Exception ex)
							{
								// Decoding failures are logged as warnings and not rethrown, so
								// the user gets the error dialog instead.
								Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "Exception caught while retrieving EMedPlan from FHIR.");
								Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Unknown, ex);
							}

							// The previous plan is cleared before the result is checked, so a
							// failed decode still leaves the screen without a plan.
							Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();

							if (medPlan == null)
							{
								Dialog.Error("Der vom Primärsystem übermittelte Medikationsplan konnte nicht gelesen werden.");
							}
							else
							{
								if (notFoundPzns.Any())
								{
									// Missing PZNs are listed one per line, but the plan is still
									// taken over.
									Dialog.Warning("Scanner", $"Folgende PZN's wurden nicht gefunden:\r\n\r\n{notFoundPzns.Select(pzn => pzn).AsMultilineString()}");
								}

								medPlan.Blocks.SelectMany(block => block.Entries).ForEach(block =>
								{
									if (block.HasProduct)
									{
									}
								});

								// -- Identification --
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Identification = medPlan.Identification;

								// PZ - Patientenbezogene Informationen
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpWeightIndicator                  = medPlan.Patient.EmpWeightIndicator;
								// Besides Identification, these eight patient indicators are the
								// only parts of the decoded plan that this method copies onto the
								// screen's plan.
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpHeightIndicator                  = medPlan.Patient.EmpHeightIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpCreatinineValuePressureIndicator = medPlan.Patient.EmpCreatinineValuePressureIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpAllergiesAndIntolerancesIndicator = medPlan.Patient.EmpAllergiesAndIntolerancesIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpPregnancyIndicator                = medPlan.Patient.EmpPregnancyIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpBreastfeedingIndicator            = medPlan.Patient.EmpBreastfeedingIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpParameterFreeTextPrintIndicator   = medPlan.Patient.EmpParameterFreeTextPrintIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpPrintIndicatorGender              = medPlan.Patient.EmpPrintIndicatorGender;
							}
						}
					}
					else if (fhir.GalsavanDocumentReferences.Any())
					{
						// Selects plain plan references under the same first-content and
						// content-type rules as the electronic branch.
						GalsavanDocumentReferenceContentItem[] galsavanMedPlans = fhir.GalsavanDocumentReferences
							.Where(entity => entity.Type == GalsavanDocumentReferenceTypeType.medPlan)
							.Select(entity => entity.Content.FirstOrDefault())
							.Where(entity => entity != null && (entity.Type == GalsavanDocumentReferenceContentType.application_json || entity.Type == GalsavanDocumentReferenceContentType.unknown))
							.ToArray();

						if (galsavanMedPlans.Any())
						{
							GalsavanMedPlan medPlan = null;

							string[] notFoundPzns = new string[0];

							try
							{
								// This uses the same content preparation as the electronic plan.
								// It goes through DecodeMedPlan, and its result is copied into
								// the screen's plan below.
								medPlan = Singletons.Session.DataServiceClient.DecodeMedPlan(galsavanMedPlans
									.Select(galsavanMedPlan =>
										JsonSerializer.Serialize(new XmlDocument().CreateCDataSection(galsavanMedPlan.Content.ToUnicodeString()).Data))
									.ToArray(), out notFoundPzns);
							}
							catch (Exception ex)
							{
								Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "Exception caught while retrieving MedPlan from FHIR.");
								Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Unknown, ex);
							}

							// As in the electronic branch, the plan is cleared before the null
							// check.
							Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();

							if (medPlan == null)
							{
								Dialog.Error("Der vom Primärsystem übermittelte Medikationsplan konnte nicht gelesen werden.");
							}
							else
							{
								if (notFoundPzns.Any())
								{
									Dialog.Warning("Scanner", $"Folgende PZN's wurden nicht gefunden:\r\n\r\n{notFoundPzns.Select(pzn => pzn).AsMultilineString()}");
								}

								medPlan.Blocks.SelectMany(block => block.Entries).ForEach(block =>
								{
									if (block.HasProduct)
									{
									}
								});

								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Identification = medPlan.Identification;

								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpWeightIndicator                  = medPlan.Patient.EmpWeightIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpHeightIndicator                  = medPlan.Patient.EmpHeightIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpCreatinineValuePressureIndicator = medPlan.Patient.EmpCreatinineValuePressureIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpAllergiesAndIntolerancesIndicator = medPlan.Patient.EmpAllergiesAndIntolerancesIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpPregnancyIndicator                = medPlan.Patient.EmpPregnancyIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpBreastfeedingIndicator            = medPlan.Patient.EmpBreastfeedingIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpParameterFreeTextPrintIndicator   = medPlan.Patient.EmpParameterFreeTextPrintIndicator;
								Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.EmpPrintIndicatorGender              = medPlan.Patient.EmpPrintIndicatorGender;
							}
						}
					}

					// This check is nested in the outer condition, so it needs both the start-up
					// context flag and at least one medication or document reference.
					if (fhir.IsStartUpContextElectronicCancellation)
					{
						// Bereits übergebene Stornierungs-Rezept(e)

						if (fhir.GalsavanDocumentReferences.Any(entity => entity.Type == GalsavanDocumentReferenceTypeType.cancellation))
						{
							// Each cancellation reference is projected to its content text, an
							// access code and a task id. Because of First, every such reference
							// must carry at least one content item.
							var galsavanElectronicPrescriptionCancellationWithContent = fhir.GalsavanDocumentReferences
								.Where(entity => entity.Type == GalsavanDocumentReferenceTypeType.cancellation)
								.Select(galsavanDocumentReference => new
								                                {
									                                Content    = galsavanDocumentReference.Content.First().Content.ToUnicodeString(),
									                                AccessCode = galsavanDocumentReference.Type == GalsavanDocumentReferenceTypeType.bundleCarrierdocument ? galsavanDocumentReference.Content.First().Hash : galsavanDocumentReference.Key,
									                                TaskId     = galsavanDocumentReference.Type == GalsavanDocumentReferenceTypeType.cancellation ? galsavanDocumentReference.Content.First().Key : galsavanDocumentReference.Identifier.Key
			                                                        })
								.ToArray();

							ObservableCollection<ElectronicPrescriptionCancellationDocument> electronicPrescriptionCancellationDocuments = new ObservableCollection<ElectronicPrescriptionCancellationDocument>();

							for (int i = 0; i < galsavanElectronicPrescriptionCancellationWithContent.Length; i++)
							{
								// Each document is marked Verified and typed Cancellation; the
								// access code is stored as EasytiDocumentUUID and the task id as
								// Filename.
								TiDocumentWithContent doc = new TiDocumentWithContent
								                            {
									                            Content      = galsavanElectronicPrescriptionCancellationWithContent[i].Content,
									                            DocState     = TiDocState.Verified,
									                            DocType      = TiDocType.Cancellation,
									                            EasytiDocumentUUID = galsavanElectronicPrescriptionCancellationWithContent[i].AccessCode,
									                            Filename          = galsavanElectronicPrescriptionCancellationWithContent[i].TaskId
								                            };

								electronicPrescriptionCancellationDocuments.Add(new ElectronicPrescriptionCancellationDocument(doc));
							}

							//
							// Setze die SMC-B-Kartendaten.
							//

							ObservableCollection<TISmcBCard> smcBCards = new ObservableCollection<TISmcBCard>();

							// Loading runs in the background. The cards are added in the
							// completion callback, after SetFhir has already returned, and the
							// cancellation popup is shown with them.
							Async.Create(() => TISmcBLogic.Load()).Run(loadedSmcBCards =>
							{
								loadedSmcBCards.ForEach(smcBCard =>
								{
									smcBCards.Add(smcBCard);
								});
								// The cancellation documents were fully built before loading
								// began, so the popup gets the complete list together with the
								// loaded cards.
								new PopupElectronicPrescriptionCancellation(electronicPrescriptionCancellationDocuments, smcBCards).Show();
							});
						}
					}
				}
			}
		}

		#endregion
	}

	#endregion
}
