/*
 * Turns medication entries held in fhirData into prescription items or free-text fields on a
 * PrescriptionDocument, choosing a path by medication kind. PZN medications are matched against
 * the given product list, then package and thin-product data are fetched again through the
 * session's data service client. Items with no matching product fall back to an HMV item when a
 * classification code is present. DiGA medications are resolved against a module list cached on
 * patientModel. Free-text medications fill the document's numbered text slots. ParseDosage serves
 * both the PZN and the free-text paths, and GetIknr picks which IK number applies to the bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using ZalvoVel.Extensions;
using ZalvoVel.Text;
using ZalvoVel.UI.Data;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.R4;

namespace Galsavan
{
    /// <summary>
    /// Model für Patientendaten
    /// </summary>
    public sealed partial class PatientModel : ObservableObject
    {
        private sealed partial class BundleScope
        {
            /// <summary>
            /// True when the request's MedicationIdentifier equals the Identifier of any DiGA
            /// medication in fhirData; with no DiGA entries the result is false.
            /// </summary>
            internal bool IsDigaRequest(GalsavanMedicationRequest request)
            {
                return fhirData.GalsavanMedicationDigas.Select(diga => diga.Identifier).Contains(request.MedicationIdentifier);
            }

            /// <summary>
            /// Adds at most one item. A product found by package PZN yields a product item;
            /// otherwise an HMV item is added only if the medication carries an HMV classification
            /// code; otherwise the document is left unchanged.
            /// </summary>
            internal void AddPznMedication(PrescriptionDocument document, GalsavanMedicationPZN medication, bool autIdem, int? amount, string dosageInstructions, string dosageNote, DosageMode dosageMode, IEnumerable<GalsavanProduct> products)
            {
                // The first product owning a package with the medication's PZN wins, even if other
                // products also list that PZN.
                GalsavanProduct product = products.FirstOrDefault(p => p.Packages.Any(pack => pack.Pzn == medication.PZN));

                if (product != null)
                {
                    // The package is fetched again from the data service by its id rather than
                    // taken from the local product, so the result reflects the insurer IK and the
                    // sample-package setting.
                    int[] packageIds = new int[] { product.Packages.First(p => p.Pzn == medication.PZN).Id };
                    // If no insurance group is selected, the null string passes to
                    // Convert.ToInt32, which yields 0. First throws if the group's company list is
                    // empty.
                    string packageIknr = Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr;
                    GalsavanProductPackage package = Singletons.Session.DataServiceClient.GetPackagesById(packageIds, Convert.ToInt32(packageIknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

                    string[] pzns = new string[] { package.Pzn };
                    string productIknr = Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr;
                    int? iknr = Convert.ToInt32(productIknr);
                    string bsnr = Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr;
                    // The selected LANR takes precedence, and the user's Lanr1 is used only when
                    // none is selected.
                    string lanr = Singletons.Session.Current.User?.SelectedLanr ?? Singletons.Session.Current.User?.Lanr1;
                    // The thin product is looked up by the re-fetched package's PZN with IK, BSNR
                    // and LANR, and is stored on the shared product object itself.
                    product.AssociatedProductThin = Singletons.Session.DataServiceClient.GetThinProductsByPzn(pzns, iknr, bsnr, lanr, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

                    // Valid types start from the four paper and electronic types and are narrowed
                    // by FilterValidTypes against this document. A missing amount defaults to 1.
                    PrescriptionItem item = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, product.Id, package.Pzn, package.NameRecipe, PrescriptionItemType.Product)
                    {
                        AutIdem = autIdem,
                        ValidTypes = PatientModel.FilterValidTypes(new PrescriptionType[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic }, document),
                        Product = product,
                        Package = package,
                        Amount = amount ?? 1,
                        PvsSourceMedication = medication
                    };

                    // The statement is found in two steps: the PZN medication whose PZN equals the
                    // package's, then the statement whose MedicationIdentifier equals that
                    // medication's Identifier.
                    GalsavanMedicationStatement statement = fhirData.GalsavanMedicationStatements.FirstOrDefault(s => s.MedicationIdentifier == fhirData.GalsavanMedicationPZNs.FirstOrDefault(m => m.PZN == package.Pzn)?.Identifier);

                    // Dosage precedence: a statement with at least one of the four time-of-day
                    // values beats the passed instructions, which beat a NotRequired dosageMode.
                    // With none of these, the item keeps its default dosage.
                    if (statement != null
                        && (statement.DoseMorgensValue.HasValue || statement.DoseNoonValue.HasValue || statement.DoseEveningsValue.HasValue || statement.DoseNightValue.HasValue))
                    {
                        item.Dosage = PatientModel.CreateDosage(statement);
                    }
                    else if (!StringExtensions.IsNullOrEmpty(dosageInstructions))
                    {
                        // Instructions in dash form such as "1-0-1" become a schema. Fixed
                        // constant strings map to their modes, and any other text is kept verbatim
                        // as a text dosage.
                        Dosage parsedDosage = this.ParseDosage(dosageInstructions);
                        if (parsedDosage != null)
                        {
                            item.Dosage.Mode = DosageMode.Schema;
                            item.Dosage = parsedDosage;
                        }
                        else if (dosageInstructions == DosageStringConstant.Default || dosageInstructions == DosageStringConstant.DefaultNarcotic)
                        {
                            item.Dosage.Mode = DosageMode.Default;
                        }
                        else if (dosageInstructions == DosageStringConstant.NoneNotRequired)
                        {
                            item.Dosage.Mode = DosageMode.NotRequired;
                        }
                        else
                        {
                            item.Dosage.Mode = DosageMode.Text;
                            item.Dosage.Text = dosageInstructions;
                        }
                    }
                    else if (dosageMode == DosageMode.NotRequired)
                    {
                        item.Dosage.Mode = DosageMode.NotRequired;
                    }

                    // A note is applied after and independently of the dosage branch, creating a
                    // Dosage if the item has none, so a note can accompany any dosage mode.
                    if (!StringExtensions.IsNullOrEmpty(dosageNote))
                    {
                        item.Dosage = item.Dosage ?? new Dosage();
                        item.Dosage.IsNoteSelected = true;
                        item.Dosage.Note = dosageNote;
                    }

                    document.Items.Add(item);
                    return;
                }

                // HMV fallback: the product fields are copied from the medication, and the amount
                // defaults to 1 on both the HMV product and the item.
                if (!StringExtensions.IsNullOrEmpty(medication.HmvClassificationCode))
                {
                    GalsavanHmvProduct hmvProduct = new GalsavanHmvProduct()
                    {
                        HmvClassificationCode = medication.HmvClassificationCode,
                        Name = medication.HmvProductName,
                        HmvProductCode = medication.HmvProductCode,
                        Condition = medication.HmvCondition,
                        Period = medication.HmvPeriod,
                        Justification = medication.HmvJustification,
                        Amount = amount ?? 1
                    };

                    PrescriptionItem hmvItem = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, hmvProduct.Name)
                    {
                        AutIdem = autIdem,
                        ValidTypes = new PrescriptionType[] { document.Type },
                        HmvProduct = hmvProduct,
                        Amount = amount ?? 1
                    };
                    document.Items.Add(hmvItem);
                }
            }

            /// <summary>
            /// Adds a DiGA item only when a cached module has a prescription unit with the
            /// medication's PZN; otherwise nothing is added. Amount, dosage and aut-idem arguments
            /// are not applied here.
            /// </summary>
            internal void AddDigaMedication(PrescriptionDocument document, GalsavanMedicationDiga medication, bool autIdem, int? amount, string dosageInstructions, string dosageNote)
            {
                // The module list is loaded lazily on first use: the DiGA cache is refreshed, then
                // the modules are read and kept on patientModel. Later calls reuse that list
                // without refreshing.
                if (patientModel._CashedDigaModules == null)
                {
                    DataLookup.UpdateDigaCache();
                    patientModel._CashedDigaModules = PatientModel.LoadDigaModules();
                }

                GalsavanDigaModule digaModule = patientModel._CashedDigaModules.FirstOrDefault(x => x.PrescriptionUnits.Select(y => y.Pzn).Contains(medication.PZN));

                if (digaModule != null)
                {
                    PrescriptionModel.GetPrescriptionTypeDiga(out PrescriptionType prescriptionType, out PrescriptionType[] validTypes);
                    // The item name comes from the unit matching the PZN, and the valid types come
                    // from GetPrescriptionTypeDiga.
                    PrescriptionItem item = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, digaModule.Diga.Id, medication.PZN, digaModule.PrescriptionUnits.FirstOrDefault(u => u.Pzn == medication.PZN)?.Name, PrescriptionItemType.DiGA)
                    {
                        ValidTypes = validTypes
                    };
                    document.Items.Add(item);
                }
            }

            /// <summary>
            /// Marks the document as free text, then writes the description either into one of
            /// three amount/description/dosage slot triples or, when there is neither amount nor
            /// instructions, as wrapped lines across the six text fields.
            /// </summary>
            internal void AddFreeTextMedication(PrescriptionDocument document, GalsavanMedicationFreeText medication, int? amount, string dosageInstructions, string dosageNote, DosageMode dosageMode)
            {
                document.IsFreeText = true;
                // Fills the document up to MaxItems items with blank product items, so that the slot items
                // addressed by index below exist.
                IEnumerableExtensions.AddRange<PrescriptionItem>(document.Items, Enumerable.Range(0, Math.Max(0, document.MaxItems - document.Items.Count)).Select(i => new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, 0, null, null, PrescriptionItemType.Product)
                {
                    ValidTypes = new PrescriptionType[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic }
                }));

                // The slot layout is used only when there is a description plus an amount or
                // instructions; a description alone goes to the line-wrapping branch.
                if (!StringExtensions.IsNullOrEmpty(medication.Description)
                    && (amount.HasValue || !StringExtensions.IsNullOrEmpty(dosageInstructions)))
                {
                    // With no amount given, the part of the description that SubstringUntil
                    // extracts before "x" is tried as an integer amount. If it does not parse, the
                    // amount stays null and the amount fields are set to null.
                    if (!amount.HasValue && int.TryParse(StringExtensions.SubstringUntil(medication.Description, "x", false, false, true), out int parsedAmount))
                    {
                        amount = parsedAmount;
                    }

                    PrescriptionItem item = null;
                    // Slots are taken in order. FreeText1/2 pairs with item 0, FreeText3/4 with
                    // item 1, and FreeText5/6 with item 2. With all three description fields
                    // filled, item stays null and only the electronic fields below are written.
                    if (StringExtensions.IsNullOrEmpty(document.FreeText1))
                    {
                        document.FreeText1Amount = amount?.ToString();
                        document.FreeText1 = medication.Description;
                        document.FreeText2 = dosageInstructions;
                        item = document.Items[0];
                    }
                    else if (StringExtensions.IsNullOrEmpty(document.FreeText3))
                    {
                        document.FreeText3Amount = amount?.ToString();
                        document.FreeText3 = medication.Description;
                        document.FreeText4 = dosageInstructions;
                        item = document.Items[1];
                    }
                    else if (StringExtensions.IsNullOrEmpty(document.FreeText5))
                    {
                        document.FreeText5Amount = amount?.ToString();
                        document.FreeText5 = medication.Description;
                        document.FreeText6 = dosageInstructions;
                        item = document.Items[2];
                    }

                    // Same dosage mapping as the PZN path, applied to the item bound to the chosen
                    // slot; every branch requires a slot to have been found.
                    if (!StringExtensions.IsNullOrEmpty(dosageInstructions) && item != null)
                    {
                        Dosage parsedDosage = this.ParseDosage(dosageInstructions);
                        if (parsedDosage != null)
                        {
                            item.Dosage.Mode = DosageMode.Schema;
                            item.Dosage = parsedDosage;
                        }
                        else if (dosageInstructions == DosageStringConstant.Default || dosageInstructions == DosageStringConstant.DefaultNarcotic)
                        {
                            item.Dosage.Mode = DosageMode.Default;
                        }
                        else if (dosageInstructions == DosageStringConstant.NoneNotRequired)
                        {
                            item.Dosage.Mode = DosageMode.NotRequired;
                        }
                        else
                        {
                            item.Dosage.Mode = DosageMode.Text;
                            item.Dosage.Text = dosageInstructions;
                        }
                    }
                    else if (dosageMode == DosageMode.NotRequired && item != null)
                    {
                        item.Dosage.Mode = DosageMode.NotRequired;
                    }

                    if (!StringExtensions.IsNullOrEmpty(dosageNote) && item != null)
                    {
                        item.Dosage = item.Dosage ?? new Dosage();
                        item.Dosage.IsNoteSelected = true;
                        item.Dosage.Note = dosageNote;
                    }

                    // The electronic free text always takes the full description and amount,
                    // whichever slot was used.
                    document.ElectronicFreeText = medication.Description;
                    document.ElectronicFreeTextAmount = amount?.ToString();
                }
                else if (!StringExtensions.IsNullOrEmpty(medication.Description))
                {
                    // Wrapping at 38 characters, each line goes into the first empty field of
                    // FreeText1 to FreeText6. Lines beyond the sixth filled field are dropped,
                    // though the electronic text keeps the whole description.
                    foreach (string line in StringExtensions.SplitToLines(Wording.WrapText(medication.Description, 38, false)))
                    {
                        if (StringExtensions.IsNullOrEmpty(document.FreeText1))
                        {
                            document.FreeText1 = line;
                        }
                        else if (StringExtensions.IsNullOrEmpty(document.FreeText2))
                        {
                            document.FreeText2 = line;
                        }
                        else if (StringExtensions.IsNullOrEmpty(document.FreeText3))
                        {
                            document.FreeText3 = line;
                        }
                        else if (StringExtensions.IsNullOrEmpty(document.FreeText4))
                        {
                            document.FreeText4 = line;
                        }
                        else if (StringExtensions.IsNullOrEmpty(document.FreeText5))
                        {
                            document.FreeText5 = line;
                        }
                        else if (StringExtensions.IsNullOrEmpty(document.FreeText6))
                        {
                            document.FreeText6 = line;
                        }
                    }
                    document.ElectronicFreeText = medication.Description;
                }

                // The pharmaceutical form is set only when present, so an existing value survives
                // an empty form.
                if (!StringExtensions.IsNullOrEmpty(medication.Form))
                {
                    document.ElectronicFreeTextPharmForm = medication.Form;
                }
            }

            /// <summary>
            /// Parses dash-separated instructions into up to four schema values. Each part is tried
            /// as a decimal (current culture), then as a fraction via TryGetFraction. For example,
            /// "1-0-1" gives Dosage1=1, Dosage2=0, Dosage3=1 with Dosage4 unset.
            /// </summary>
            internal Dosage ParseDosage(string dosageInstructions)
            {
                // Text without a dash is never a schema, so null lets the caller treat it as a
                // constant or free text.
                if (StringExtensions.IsNullOrEmpty(dosageInstructions) || !dosageInstructions.Contains("-"))
                {
                    return null;
                }

                Dosage dosage = null;
                int position = 0;
                // Parts that parse as neither kind are skipped without advancing position, so
                // "1-x-2" gives Dosage1=1 and Dosage2=2. Parsed parts past the fourth match no
                // case and are ignored.
                foreach (string part in dosageInstructions.Split('-'))
                {
                    if (decimal.TryParse(part, out decimal number))
                    {
                        switch (position)
                        {
                            case 0:
                                // The Dosage object is created only by the first parsed part,
                                // which is why positions 1 to 3 only assign into it.
                                dosage = new Dosage() { Dosage1 = new DosageValue() { Number = number }, Mode = DosageMode.Schema };
                                position++;
                                break;
                            case 1:
                                dosage.Dosage2 = new DosageValue() { Number = number };
                                position++;
                                break;
                            case 2:
                                dosage.Dosage3 = new DosageValue() { Number = number };
                                position++;
                                break;
                            case 3:
                                dosage.Dosage4 = new DosageValue() { Number = number };
                                position++;
                                break;
                        }
                        continue;
                    }

                    if (patientModel.TryGetFraction(part, out DosageFraction? fraction))
                    {
                        switch (position)
                        {
                            case 0:
                                dosage = new Dosage() { Dosage1 = new DosageValue() { Fraction = fraction }, Mode = DosageMode.Schema };
                                position++;
                                break;
                            case 1:
                                dosage.Dosage2 = new DosageValue() { Fraction = fraction };
                                position++;
                                break;
                            case 2:
                                dosage.Dosage3 = new DosageValue() { Fraction = fraction };
                                position++;
                                break;
                            case 3:
                                dosage.Dosage4 = new DosageValue() { Fraction = fraction };
                                position++;
                                break;
                        }
                    }
                }

                // Null when no part parsed, for example "morgens-abends", which sends callers to
                // their constant and text handling.
                return dosage;
            }

            /// <summary>
            /// Returns AlternativeIknr only when the provider is BG or UK and that value is
            /// non-empty; every other combination returns Iknr.
            /// </summary>
            internal string GetIknr()
            {
                if ((fhirData.InsuranceProvider != GalsavanCoverageInsuranceProvider.BG && fhirData.InsuranceProvider != GalsavanCoverageInsuranceProvider.UK)
                    || StringExtensions.IsNullOrEmpty(fhirData.AlternativeIknr))
                {
                    return fhirData.Iknr;
                }

                return fhirData.AlternativeIknr;
            }
        }
    }
}
