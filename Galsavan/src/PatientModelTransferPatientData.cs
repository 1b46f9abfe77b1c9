/*
 * Imports a patient and prescriber context delivered as a FHIR bundle into PatientModel, and turns
 * bundle medications into prescription entries. TransferPatientData first checks the call context.
 * It then aligns the logged-in session's business unit and Lanr with the bundle and warns when a
 * login is still needed. Next it builds and normalizes a Patient, clears prescriptions when a
 * different patient arrives, and selects or creates an insurance company group.
 * AddPrescriptionItem converts one STU3 medication into a catalog product item, an HMV item or
 * wrapped free text on a document. Both methods read and write shared singletons: the session, the
 * main window's login view and the prescription model.
 */
#pragma warning disable CS8618, CS8602, CS8604, CS8629

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.Date;
using ZalvoVel.Extensions;
using ZalvoVel.Text;
using GalsavanData;
using GalsavanData.DataService;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.UI.Data;
using ValbeRia.Data;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.Base;
using ValbeRia.Fhir.Entities.R4;
using ValbeRia.Fhir.Services;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace Galsavan;

public sealed partial class PatientModel : ObservableObject
{
    /// <summary>
    /// The guard applies only when the bundle carries an identifier and its call context resolves
    /// to Unknown_None; in that case an error dialog is shown and nothing is transferred.
    /// </summary>
    public void TransferPatientData(GalsavanBundlePvsGalsavan? fhirData)
    {
        // Collect the Bsnr and Lanr that the current session could not switch to. They stay null
        // when switching succeeds or the bundle has none, and any non-null value triggers the
        // login warning further down.
        string? requiredBsnr = null;
        string? requiredLanr = null;

        if (fhirData?.Identifier != null && fhirData.FhirCallContext() == FhirStartUpContext.Unknown_None)
        {
            string? warningMessage = null;
            // The message tells a missing composition or empty context string apart from a context
            // value that is present but not accepted.
            if (fhirData.GalsavanComposition == null || fhirData.GalsavanComposition.FhirStartUpContext.IsNullOrEmpty())
            {
                warningMessage = "Der Aufrufkontext ist nicht definiert.";
            }
            else
            {
                warningMessage = "Der Aufrufkontext " + fhirData.GalsavanComposition.FhirStartUpContext + " ist ungültig. Es dürfen nur Werte von 1 bis 12 übergeben werden.";
            }
            Dialog.Error(warningMessage + " Bitte kontaktieren Sie Ihren PVS-Hersteller oder unseren Support per E-Mail an support@" + App.ProductName + ".example");
            return;
        }

        BundleBsnr = fhirData.Bsnr;
        BundleLanr = fhirData.Lanr;

        // Try log in with Bsnr and/or Lanr on patient transfer
        if (Singletons.Session.Current.IsLoggedIn)
        {
            // Reloads the user by id so that the business units, Lanrs and assigned users checked
            // below come from the user management client rather than the cached login.
            if (Singletons.Session.Current.User != null)
                Singletons.Session.Current.User = Singletons.Session.UserManagementClient.GetUser(Singletons.Session.Current.User.Id);

            if (BundleBsnr != null)
            {
                // Example: the selected unit has Bsnr "A" and the bundle says "B". If the user
                // owns a unit with "B", the login view selects it; otherwise requiredBsnr becomes
                // "B". A matching selection changes nothing.
                if (Singletons.Session.Current.User.SelectedBusinessUnit?.Bsnr != BundleBsnr)
                {
                    var businessUnit = Singletons.Session.Current.User.BusinessUnits.FirstOrDefault(businessUnit => businessUnit.Bsnr == BundleBsnr);
                    if (businessUnit != null)
                    {
                        // The unit list is assigned before the selection, so the login view's list
                        // holds the unit being selected.
                        Singletons.ViewModels.MainWindow.Login.BusinessUnits = Singletons.Session.Current.User.BusinessUnits;
                        Singletons.ViewModels.MainWindow.Login.SelectedBusinessUnit = businessUnit;
                    }
                    else
                    {
                        // The user does not have access to the Bsnr
                        requiredBsnr = BundleBsnr;
                    }
                }
            }
            if (BundleLanr != null)
            {
                if (Singletons.Session.Current.User.EffectiveLanr != BundleLanr)
                {
                    // A user flagged IsVidal may switch only to one of their own Lanrs. Any other
                    // user needs an assigned user who holds the Lanr; that assigned user and the
                    // Lanr are then selected.
                    if (Singletons.Session.Current.User.IsVidal && Singletons.Session.Current.User.Lanrs.Contains(BundleLanr))
                    {
                        Singletons.ViewModels.MainWindow.Login.SelectedLanr = BundleLanr;
                    }
                    else if (!Singletons.Session.Current.User.IsVidal &&
                        Singletons.Session.Current.User.AssignedUsers.SelectMany(user => user.Lanrs).Contains(BundleLanr))
                    {
                        Singletons.ViewModels.MainWindow.Login.AssignedUsers = Singletons.Session.Current.User.AssignedUsers;
                        // First cannot come up empty here, because the SelectMany check just above
                        // confirmed that some assigned user holds BundleLanr.
                        Singletons.ViewModels.MainWindow.Login.SelectedAssignedUser = Singletons.Session.Current.User.AssignedUsers.First(user => user.Lanrs.Contains(BundleLanr));
                        Singletons.ViewModels.MainWindow.Login.SelectedAssignedLanr = BundleLanr;
                    }
                    else
                    {
                        // The user does not have access to the Lanr
                        requiredLanr = BundleLanr;
                    }
                }
            }
        }
        else
        {
            // Without a login nothing can be switched, so every Bsnr or Lanr present in the bundle
            // counts as required.
            requiredBsnr = BundleBsnr;
            requiredLanr = BundleLanr;
        }
        // The doctor stamp is added whatever the login outcome was.
        AddStamp(fhirData.DoctorStamp);

        if (requiredBsnr != null || requiredLanr != null)
        {
            // No login warning is shown in palliative, emergency or Valdaza mode, nor in DiGA
            // mode unless the user's license is active.
            if (!Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsValdaza)
            {
                // In DiGA mode the warning appears only with a license known to be active; a null
                // session, user, config or license fails the != true test and suppresses it.
                if (!(Config.App.IsDigaMode && Singletons.Session.Current?.User?.UiConfig?.License?.IsActive != true))
                {
                    var bsnrOrLanrs = new List<string>();
                    if (requiredBsnr != null) bsnrOrLanrs.Add("BSNR " + requiredBsnr);
                    if (requiredLanr != null) bsnrOrLanrs.Add("LANR " + requiredLanr);
                    // The list holds one or two labelled entries, for example "BSNR 1" and "LANR
                    // 2", which JoinStrings combines into the sentence using the given separators.
                    Dialog.Warning("Primärsystem", "Sie müssen sich mit " + Wording.JoinStrings(", ", " und ", bsnrOrLanrs.ToArray()) + " anmelden, um verordnen zu können.");
                }
            }
        }

        // Birthday falls back to an empty PartialDate. For the SKT provider the insurance ID
        // prefers SKTAdditionalInformation and uses PatientInsuraceID only when that is null.
        var patient = new Patient
        {
            Identifier = fhirData.PatientIdentifier,
            FirstName = fhirData.PatientFirstName,
            LastName = fhirData.PatientLastName,
            Birthday = fhirData.PatientBirthday ?? new PartialDate(),
            Gender = ConvertGender(fhirData.PatientGender),
            Street = fhirData.PatientStreet,
            AddressSuffix = fhirData.PatientAddressSuffix,
            CountryCode = fhirData.PatientCountryCode,
            ZipCode = fhirData.PatientZipCode,
            City = fhirData.PatientCity,
            Title = fhirData.PatientTitle,
            PrefixWord = fhirData.PatientPrefixWord,
            NameSuffix = fhirData.PatientNameAddition,
            HaevgContractId = fhirData.PatientHaevgContractId,
            InsuranceID = fhirData.InsuranceProvider != GalsavanCoverageInsuranceProvider.SKT 
                ? fhirData.PatientInsuraceID 
                : fhirData.SKTAdditionalInformation ?? fhirData.PatientInsuraceID,
            InsuranceEndYear = fhirData.InsuranceEndYear,
            InsuranceEndMonth = fhirData.InsuranceEndMonth,
            PatientPayment = fhirData.PatientPayment,
            Iknr = fhirData.Iknr,
            AlternativeIknr = fhirData.AlternativeIknr,
            PatientWithoutIknr = fhirData.PatientWithoutIknr,
            Wop = fhirData.Wop,
            InsuranceProvider = ConvertInsuranceProvider(fhirData.InsuranceProvider),
            InsuranceType = ConvertInsuranceType(fhirData.InsuranceType),
            Bpg = ConvertBpg(fhirData.Bpg),
            Dmp = ConvertDmp(fhirData.Dmp),
            IdentifierType = fhirData.IdentifierType,
            BreastFeeding = fhirData.BreastFeeding,
            Creatinine = fhirData.CreatinineValue,
            Height = fhirData.Height,
            Pregnant = fhirData.Pregnant,
            Weight = fhirData.Weight,
            Allergies = fhirData.Allergies,
            IcdCodes = fhirData.IcdCodes,
            Asv = ConvertAsv(fhirData.Asv),
        };
        // Normalizing happens before the comparison and assignment below, so both work on the
        // cleaned values.
        patient.Wellform();

        // If the patient is different from the current patient.
        if (Patient?.FirstName != patient.FirstName || Patient?.LastName != patient.LastName || Patient?.Birthday != patient.Birthday)
        {
            Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear();
            Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();
        }

        Patient = patient;

        // Finds the first group containing a company whose Iknr equals GetIknr(). If none is found
        // and the bundle supplies both IkName and Iknr, a custom one-company group is built, added
        // and selected. If neither holds, the earlier selection is left in place.
        var currentInsuranceCompanyGroup = InsuranceCompanyGroups.FirstOrDefault(insuranceCompanyGroup => insuranceCompanyGroup.InsuranceCompanies.Any(insuranceCompany => insuranceCompany.Iknr == GetIknr()));
        if (currentInsuranceCompanyGroup != null)
        {
            SelectedInsuranceCompanyGroup = currentInsuranceCompanyGroup;
        }
        else if (fhirData.IkName.IsNotNullOrEmpty() && fhirData.Iknr.IsNotNullOrEmpty())
        {
            var insuranceCompanyGroup = new GalsavanInsuranceCompanyGroup
            {
                Name = fhirData.IkName,
                InsuranceCompanies = new GalsavanInsuranceCompanyCollection
                {
                    new GalsavanInsuranceCompany
                    {
                        Iknr = fhirData.Iknr,
                        Name = fhirData.IkName
                    }
                },
                IsCustomInsuranceCompany = true
            };
            InsuranceCompanyGroups.Add(insuranceCompanyGroup);
            SelectedInsuranceCompanyGroup = insuranceCompanyGroup;
        }
        if (Patient is not null)
        {
            // The name comes from whichever group is selected now, which may be one from an
            // earlier transfer when neither branch above ran.
            Patient.InsuranceCompanyName = SelectedInsuranceCompanyGroup?.Name;
        }
        // Each remaining document's Misc flag mirrors whether the selected group was created from
        // bundle data rather than found in the list.
        foreach (var document in Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments)
            document.Misc = SelectedInsuranceCompanyGroup?.IsCustomInsuranceCompany == true;
    }

    /// <summary>
    /// Resolution order is catalog product by Pzn, then HMV classification code, then free text.
    /// Each branch returns after adding at most one item, and the free-text path adds no item at
    /// all.
    /// </summary>
    private void AddPrescriptionItem(Stu3.GalsavanBundlePvsGalsavan fhirData, IEnumerable<GalsavanProduct> products, PrescriptionDocument document, Stu3.GalsavanMedication medication, bool autIdem, int? amount)
    {
        var product = products.FirstOrDefault(p => p.Packages.Any(pack => pack.Pzn == medication.Pzn));
        if (product != null)
        {
            var dataServiceClient = Singletons.Session.DataServiceClient;
            // Fetches the full package for the matching Pzn, passing the first company's Iknr of
            // the selected group converted to int and the sample-package setting. A null Iknr
            // reaches Convert.ToInt32 as a null string and becomes 0.
            var package = dataServiceClient.GetPackagesById([product.Packages.First(p => p.Pzn == medication.Pzn).Id], Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

            // Switching the document to DiGA before the item is created makes ValidTypes below
            // pick up the DiGA type.
            if (product.IsDiGA)
            {
                document.Type = PrescriptionType.DiGA;
            }

            // When amount is null the item gets 1.
            var prescriptionItem = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, product.Id, package.Pzn, package.NameRecipe, PrescriptionItemType.Product)
            {
                AutIdem = autIdem,
                ValidTypes = [document.Type],
                Product = product,
                Package = package,
                Amount = amount ?? 1
            };

            // Dosage comes from the statement whose MedicationIdentifier equals the identifier of
            // the first bundle medication with this package's Pzn. Without such a statement the
            // dosage stays unset.
            var statement = fhirData.GalsavanMedicationStatements.FirstOrDefault(s => s.MedicationIdentifier == fhirData.GalsavanMedications.FirstOrDefault(m => m.Pzn == package.Pzn)?.Identifier);
            if (statement != null)
            {
                prescriptionItem.Dosage = ConvertDosage(statement);
            }
            document.Items.Add(prescriptionItem);
            return;
        }

        if (!medication.HmvClassificationCode.IsNullOrEmpty())
        {
            // HMV Product with valid hmvClassificationCode
            var hmvProduct = new GalsavanHmvProduct
            {
                HmvClassificationCode = medication.HmvClassificationCode,
                Name = medication.HmvProductName,
                HmvProductCode = medication.HmvProductCode,
                Condition = medication.HmvCondition,
                Period = medication.HmvPeriod,
                Justification = medication.HmvJustification,
                Amount = amount ?? 1
            };
            // HMV items are created from the product name only, with no product id or Pzn; the HMV
            // details travel in HmvProduct.
            var prescriptionItem = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, hmvProduct.Name)
            {
                AutIdem = autIdem,
                ValidTypes = [document.Type],
                HmvProduct = hmvProduct,
                Amount = amount ?? 1
            };
            document.Items.Add(prescriptionItem);
            return;
        }

        // HMV Product without valid hmvClassificationCode
        document.IsFreeText = true;
        if (medication.RegulationDescription != null)
        {
            // The text is wrapped at 38 characters and each line goes into the first empty slot.
            // Lines set by earlier medications are kept, and lines beyond the last free slot are
            // dropped. For example, three wrapped lines on an empty document fill FreeText1 to
            // FreeText3.
            foreach (string line in Wording.WrapText(medication.RegulationDescription, 38, false).SplitToLines())
            {
                if (document.FreeText1.IsNullOrEmpty())
                {
                    document.FreeText1 = line;
                }
                else if (document.FreeText2.IsNullOrEmpty())
                {
                    document.FreeText2 = line;
                }
                else if (document.FreeText3.IsNullOrEmpty())
                {
                    document.FreeText3 = line;
                }
                else if (document.FreeText4.IsNullOrEmpty())
                {
                    document.FreeText4 = line;
                }
                else if (document.FreeText5.IsNullOrEmpty())
                {
                    document.FreeText5 = line;
                }
                else if (document.FreeText6.IsNullOrEmpty())
                {
                    document.FreeText6 = line;
                }
            }
        }
    }
}
