/*
 * Exposes bindable patient state and derived read-only views over the patient's FHIR bundles for
 * the UI. Stamp numbers and allergy selections raise change notifications, and OtherAllergy also
 * persists its value through FhirStu3DataModel. The computed properties return distinct codes,
 * grouped or latest medication requests, and bulleted prescription-set PZNs. They re-run their
 * LINQ queries against BundleConditions, BundleMedications, FhirBundle and their R4 counterparts
 * on every read, so they reflect current bundle contents without caching. STU3 and R4 variants
 * share the grouping and filtering logic but differ in how document content is selected.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Collections.Generic;
using ZalvoVel.UI.Data;
using GalsavanData.Data;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Extensions;
using ZalvoVel.IO;
using ZalvoVel.UI.IO;
using GalsavanData.DataService;
using GalsavanAdt.Client.Messages.Entities.V27;
using GalsavanData.DataService.Entities;
using System.Windows.Controls;
using System.Web;
using WindowsHook;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.Data;
using System.Windows.Printing;
using ValbeRia.Entities;
using ZalvoVel.Text;
using ZalvoVel.Compression;
using ZalvoVel.Net;
using ZalvoVel.Native;
using GalsavanInternet;
using GalsavanReports;
using GalsavanReports.DataSources;
using GalsavanReports.Net;
using GalsavanInsurance;
using GalsavanOcr;
using ValbeRia.Fhir.Entities;
using ZalvoVel.WindowsServices;
using ValbeRia.Fhir.Entities.Stu3;
using Galsavan.Models.Prescription;
using AddressType = GalsavanAdt.Client.Messages.Entities.V27.AddressType;
using Galsavan.Models.Ti;
using GalsavanVitadata;
using GalsavanVitadata.Entities;
using ValbeRia.Prescription.Entities;
using PhoneNumberType = GalsavanData.DataService.PhoneNumberType;
using ZalvoVel;
using WhitelistItem = GalsavanOcr.WhitelistItem;
using ZalvoVel.Drawing;
using ZalvoVel.UI.Drawing;
using GalsavanOcr.OcrValidation.Entities;
using Timer = System.Timers.Timer;
using GalsavanPrinting;
using System.Drawing.Printing;
using System.Text.Json;
using Application = System.Windows.Application;
using MenuItem = Galsavan.Models.MenuItem;
using Microsoft.Web.WebView2.Core;
using GalsavanVitadata.Enums;
using R4 = ValbeRia.Fhir.Entities.R4;

namespace Galsavan
{
    public sealed partial class PatientModel : ObservableObject
    {
        #region properties

        #region FhirBundle

        #region Stamps

        #region BundleBsnr

        private string _BundleBsnr;
        public string BundleBsnr
        {
            get => _BundleBsnr;
            set
            {
                // The equality guard suppresses PropertyChanged when the same string is assigned
                // again, so bound views are not refreshed needlessly.
                if (value == _BundleBsnr) return;
                _BundleBsnr = value;
                OnPropertyChanged(nameof(BundleBsnr));
            }
        }
        #endregion

        #region BundleLanr

        private string _BundleLanr;
        public string BundleLanr
        {
            get => _BundleLanr;
            set
            {
                if (value == _BundleLanr) return;
                _BundleLanr = value;
                OnPropertyChanged(nameof(BundleLanr));
            }
        }
        #endregion

        #endregion

        #region AllergiesIntolerances

        #region Allergies

        #region MedikamentBubbleAllergyReaction

        #region MedikamentBubbleAllergyCode

        private AllergyCode _MedikamentBubbleAllergyCode;
        public AllergyCode MedikamentBubbleAllergyCode
        {
            get => _MedikamentBubbleAllergyCode;
            set
            {
                // No equality guard here, so assigning the same AllergyCode again still raises
                // PropertyChanged.
                _MedikamentBubbleAllergyCode = value;
                OnPropertyChanged(nameof(MedikamentBubbleAllergyCode));
            }
        }
        #endregion

        #endregion

        #region OtherAllergies

        #region OtherAllergy

        private GalsavanAllergyIntolerance _OtherAllergy;
        public GalsavanAllergyIntolerance OtherAllergy
        {
            get => _OtherAllergy;
            set
            {
                _OtherAllergy = value;
                // Reads back through the getter after the field is set, so the new value is saved
                // before listeners are notified; the save runs on every assignment, including a
                // repeat of the same instance.
                FhirStu3DataModel.SaveAllergyIntolerance(OtherAllergy);
                OnPropertyChanged(nameof(OtherAllergy));
            }
        }

        #endregion

        #region OtherAllergyCode

        private AllergyCode _OtherAllergyCode;
        public AllergyCode OtherAllergyCode
        {
            get => _OtherAllergyCode;
            set
            {
                _OtherAllergyCode = value;
                OnPropertyChanged(nameof(OtherAllergyCode));
            }
        }
        #endregion

        #endregion

        #endregion

        #endregion

        #region Conditions

        #region UniqueConditionIcd10Codes

        /// <summary>
        /// Distinct uses default string equality, so codes differing only in case stay separate;
        /// conditions coded J45, E11, J45 yield J45 and E11.
        /// </summary>
        public IEnumerable<string> UniqueConditionIcd10Codes => BundleConditions.Select(condition => condition.Icd10Code).Distinct();

        #endregion

        #endregion

        #region Medications

        #region UniqueMedicationPzns

        public IEnumerable<string> UniqueMedicationPzns => BundleMedications.Select(medication => medication.Pzn).Distinct();

        #endregion

        #region MedicationsRequests

        #region MedicationRequestGroups

        /// <summary>
        /// GroupBy orders groups by the first appearance of each key and keeps source order inside
        /// a group; requests a, b, c with groupings 2, 1, 2 give [[a, c], [b]]. ToArray turns the
        /// result into a snapshot taken at the moment of reading.
        /// </summary>
        public GalsavanMedicationRequest[][] MedicationRequestGroups => FhirBundle.GalsavanMedicationRequests
            .GroupBy(m => m.RecipeGrouping)
            .Select(group => group.ToArray())
            .ToArray();

        #endregion

        #region MostRecentMedicationRequest

        /// <summary>
        /// Sorts ascending by RecipeGrouping and takes the last element, so groupings 1, 3, 2
        /// select the request with 3. OrderBy is stable, so among ties the one last in source order
        /// wins; an empty list gives the default value.
        /// </summary>
        public GalsavanMedicationRequest MostRecentMedicationRequest => FhirBundle.GalsavanMedicationRequests
            .OrderBy(m => m.RecipeGrouping)
            .LastOrDefault();

        #endregion

        #endregion

        #endregion

        #region DocumentReferences

        #region PrescriptionSets

        #region IEnumerable<string> UniquePrescriptionSetPzns

        /// <summary>
        /// Content items of prescription-set documents are flattened, PZN-list items are decoded as
        /// ANSI text, and any value already in UniqueMedicationPzns is dropped. A decoded "456"
        /// absent from the medications becomes "• 456". Because Any runs inside Where,
        /// UniqueMedicationPzns is re-queried for every candidate.
        /// </summary>
        public IEnumerable<string> UniquePrescriptionSetPzns => FhirBundle.GalsavanDocumentReferences.Where(documentReference => 
                documentReference.DocumentType == GalsavanDocumentReferenceDocumentType.PrescriptionSet)
            .SelectMany(documentReference => documentReference.Content)
            .Where(i => i.Type == GalsavanDocumentReferenceContentType.PzenList)
            .Select(item => item.Data.ToAnsiString())
            .Where(pzn => !UniqueMedicationPzns.Any(pzn2 => pzn2 == pzn) )
            .Select(pzn => "• " + pzn);

        #endregion

        #endregion

        #endregion

        #endregion

        #region FhirIti

        #region FhirPvs

        #region Bsnr

        private string _Bsnr;
        /// <summary>
        /// Held separately from BundleBsnr; setting one does not change the other.
        /// </summary>
        public string Bsnr
        {
            get => _Bsnr;
            set
            {
                if (value == _Bsnr) return;
                _Bsnr = value;
                OnPropertyChanged(nameof(Bsnr));
            }
        }

        #endregion

        #region NextQuarterBegin

        /// <summary>
        /// Recomputed from Calcs on each read and returned as formatted text, not a date value.
        /// </summary>
        public string NextQuarterBegin => Calcs.GetNextQuarterBeginDate().ToGermanString();

        #endregion
        #endregion

        #region FhirPrescriptions

        #region Medications

        #region UniqueMedicationPznsR4

        /// <summary>
        /// R4 counterpart of UniqueMedicationPzns; it reads the PZN property of the R4 medication
        /// entities.
        /// </summary>
        public IEnumerable<string> UniqueMedicationPznsR4 => BundleMedicationsR4.Select(medication => medication.PZN).Distinct();

        #endregion


        #region MedicationsRequests

        #region MedicationRequestGroupsR4

        /// <summary>
        /// Same grouping as MedicationRequestGroups, applied to the R4 bundle's requests.
        /// </summary>
        public R4.GalsavanMedicationRequest[][] MedicationRequestGroupsR4 => FhirBundleR4.GalsavanMedicationRequests
            .GroupBy(m => m.RecipeGrouping)
            .Select(group => group.ToArray())
            .ToArray();

        #endregion


        #region MostRecentMedicationRequestR4

        /// <summary>
        /// Same selection as MostRecentMedicationRequest: the highest RecipeGrouping, with the last
        /// in source order winning ties.
        /// </summary>
        public R4.GalsavanMedicationRequest MostRecentMedicationRequestR4 => FhirBundleR4.GalsavanMedicationRequests
            .OrderBy(m => m.RecipeGrouping)
            .LastOrDefault();

        #endregion

        #endregion

        #endregion

        #region DocumentReferences

        #region PrescriptionSets

        #region IEnumerable<string> UniquePrescriptionSetPznsR4

        /// <summary>
        /// Unlike the STU3 version, this also accepts urgency certificates, and it uses Select
        /// rather than SelectMany. Each document reference therefore contributes its Content as a
        /// single item, whose Type is tested directly. Survivors are filtered against
        /// UniqueMedicationPznsR4 and bulleted the same way.
        /// </summary>
        public IEnumerable<string> UniquePrescriptionSetPznsR4 => FhirBundleR4.GalsavanDocumentReferences.Where(documentReference =>
                documentReference.DocumentType == R4.GalsavanDocumentReferenceDocumentType.PrescriptionSet ||
                documentReference.DocumentType == R4.GalsavanDocumentReferenceDocumentType.UrgencyCertificate)
            .Select(documentReference => documentReference.Content)
            .Where(i => i.Type == GalsavanDocumentReferenceContentType.PzenList)
            .Select(item => item.Data.ToAnsiString())
            .Where(pzn => !UniqueMedicationPznsR4.Any(pzn2 => pzn2 == pzn))
            .Select(pzn => "• " + pzn);

        #endregion

        #endregion

        #endregion

        #endregion

        #endregion

        #endregion
    }
}
