/*
 * Holds one prescription form as edited in the UI: its type, up to three items, header flags such
 * as fee status and accident data, paper free-text lines and electronic fields. Property setters
 * keep related flags consistent with each other and with Type. Changes to the Items collection, to
 * Status or to the odd free-text lines rerun UpdatePackages, which fills Package1 to Package3 from
 * the items and may split items off into other documents through the shared prescription model.
 * Validate writes per-field valid flags on this object and on the shared electronic doctor stamp,
 * and GetPrintableDocuments lays the items out on one or more pages of six package lines. Much of
 * the input is read from the singleton main-window view models (current patient, insurance group,
 * presets), so a document reflects whatever those hold when it is built or validated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using ObnoNix.UI;
using GalsavanData.Data;
using GalsavanData.Fhir;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Entities;
using ValbeRia.Fhir.Entities.R4;

namespace Galsavan {
  [SuppressMessage("Design", "CA1724:Typnamen sollten keinen Namespacenamen entsprechen")]
  public sealed class PrescriptionDocument : Entity {
    public Guid RecurringId { get; set; } = Guid.Empty;
    /// <summary>
    /// Backing fields for the properties below; they are written through the matching property's
    /// Set call, except where the ElectronicFreeText setter writes the free-text fields directly.
    /// </summary>
    string _Identifier;
    PrescriptionType _Type;
    bool _IsFreeText;
    DateTime? _RecurringDateFrom1;
    DateTime? _RecurringDateTo1;
    DateTime? _RecurringDateFrom2;
    DateTime? _RecurringDateTo2;
    DateTime? _RecurringDateFrom3;
    DateTime? _RecurringDateTo3;
    DateTime? _RecurringDateFrom4;
    DateTime? _RecurringDateTo4;
    ObservableCollection<PrescriptionItem> _Items;
    string _Status;
    string _Package1;
    string _Package2;
    string _Package3;
    string _FreeText1;
    string _FreeText2;
    string _FreeText3;
    string _FreeText4;
    string _FreeText5;
    string _FreeText6;
    string _ElectronicNote;
    string _ElectronicFreeText;
    string _ElectronicFreeTextPharmForm;
    bool _FreeOfCharge;
    bool _Billable;
    bool _Emergency;
    bool _Misc;
    bool _Accident;
    bool _WorkAccident;
    bool _OccupationalIllness;
    bool _Bvg;
    bool _Auxiliary;
    bool _Vaccine;
    bool _Consultation;
    bool _Justification;
    bool _ThalidomideConfirmed1;
    bool _ThalidomideConfirmed2;
    bool _ThalidomideInLabel;
    bool _ThalidomideOffLabel;
    string _AccidentDate;
    string _AccidentPlace;
    string _DosageInstructions;
    bool _DosageFlag;
    bool _UseSubstituteProcedure;
    /// <summary>
    /// When true, Validate keeps only errors marked as required for the substitute procedure and
    /// clears the status mark afterwards.
    /// </summary>
    public bool UseSubstituteProcedure {
      get { return _UseSubstituteProcedure; }
      set { Set(ref _UseSubstituteProcedure, value); }
    }
    /// <summary>
    /// Builds a new form of the given type from the current patient and practice data. Order
    /// matters: Type is set before the fee and accident flags so their setters see it, and Items is
    /// assigned before Status because the Status setter runs UpdatePackages, which reads Items.
    /// </summary>
    public PrescriptionDocument(PrescriptionType type) {
      // doctorStamp is the shared stamp on the prescription model, not a per-document copy. The writes
      // below change it for every document.
      ElectronicDoctorStamp doctorStamp = Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp;
      Identifier = "d4d" + Create.AlphaNumericString(6, true);
      Type = type;
      Items = new ObservableCollection<PrescriptionItem>();
      // Null when no patient is loaded. Assigning it already runs UpdatePackages on the still
      // empty Items list.
      Status = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient?.Status;
      // Under-18 patients and DiGA forms start free of charge; otherwise FreeOfCharge and Billable
      // both stay false until the first Items change assigns Billable.
      if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.IsAgeUnder18 == true || type == PrescriptionType.DiGA) {
        FreeOfCharge = true;
      }
      // Misc marks a custom insurance company group selected in the patient model.
      Misc = Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.IsCustomInsuranceCompany == true;
      // Whatever is assigned, the Auxiliary setter leaves Auxiliary equal to Type ==
      // InsuredAuxiliary.
      Auxiliary = Type == PrescriptionType.InsuredAuxiliary;
      // RecurringTotal starts at 1 and RecurringIndex stays 0 for a new document.
      RecurringTotal = 1;
      // Bvg is true when the patient's Bpg is Ser; from then on every Items change forces
      // FreeOfCharge.
      Bvg = Singletons.ViewModels.MainWindow.PatientModel.Patient?.Bpg == PatientBpg.Ser;
      // Stamp fields are copied from the base bundle only when it has data and the stamp is not
      // marked as rewritten, so edits already made to the shared stamp are kept when further
      // documents are created.
      if (!Singletons.ViewModels.MainWindow.PatientModel.GalsavanBaseBundlePvsGalsavan.IsEmpty && !doctorStamp.IsRewritten) {
        GalsavanBaseBundlePvsGalsavan bundle = Singletons.ViewModels.MainWindow.PatientModel.GalsavanBaseBundlePvsGalsavan;
        doctorStamp.ElectronicOrganizationName = bundle.OrganizationName;
        doctorStamp.ElectronicOrganizationIdentifier = bundle.OrganzationIdentifier;
        doctorStamp.ElectronicOrganizationIdentifierType = bundle.OrganzationIdentifierType;
        doctorStamp.ElectronicOrganizationStreet = bundle.OrganizationStreet;
        doctorStamp.ElectronicOrganizationHouseNumber = bundle.OrganizationHouseNumber;
        doctorStamp.ElectronicOrganizationAddressSuffix = bundle.OrganizationAddressSuffix;
        doctorStamp.ElectronicOrganizationZipCode = bundle.OrganizationZipCode;
        doctorStamp.ElectronicOrganizationCity = bundle.OrganizationCity;
        doctorStamp.ElectronicOrganizationLandCode = bundle.OrganizationCountryCode;
        doctorStamp.ElectronicOrganizationPhone = bundle.OrganizationPhone;
        doctorStamp.ElectronicOrganizationFax = bundle.OrganizationFax;
        doctorStamp.ElectronicPractitionerIssuingTitle = bundle.PractitionerIssuingHumanNameTitle;
        doctorStamp.ElectronicPractitionerIssuingFirstName = bundle.PractitionerIssuingHumanNameFirstNames;
        doctorStamp.ElectronicPractitionerIssuingLastName = bundle.PractitionerIssuingHumanNameLastName;
        doctorStamp.ElectronicPractitionerIssuingNameSuffix = bundle.PractitionerIssuingHumanNameSuffix;
        doctorStamp.ElectronicPractitionerIssuingNamePrefixWord = bundle.PractitionerIssuingHumanNamePrefixWord;
        doctorStamp.ElectronicPractitionerIssuingQualificationJobTitle = bundle.PractitionerIssuingQualificationJobTitle;
        doctorStamp.ElectronicPractitionerIssuingIdentifier = bundle.PractitionerIssuingIdentifier;
        doctorStamp.ElectronicPractitionerResponsibleTitle = bundle.PractitionerResponsibleHumanNameTitle;
        doctorStamp.ElectronicPractitionerResponsibleFirstName = bundle.PractitionerResponsibleHumanNameFirstNames;
        doctorStamp.ElectronicPractitionerResponsibleLastName = bundle.PractitionerResponsibleHumanNameLastName;
        doctorStamp.ElectronicPractitionerResponsibleNameSuffix = bundle.PractitionerResponsibleHumanNameSuffix;
        doctorStamp.ElectronicPractitionerResponsibleNamePrefixWord = bundle.PractitionerResponsibleHumanNamePrefixWord;
        doctorStamp.ElectronicPractitionerResponsibleQualificationJobTitle = bundle.PractitionerResponsibleQualificationJobTitle;
        doctorStamp.ElectronicPractitionerResponsibleIdentifier = bundle.PractitionerResponsibleIdentifier;
        // This flag decides in Validate whether the four responsible-person fields are checked at
        // all.
        doctorStamp.IsElectronicPractitionerResponsibleExists = bundle.HasPractitionerResponsible;
      }
      // Presets run after Type is known because they apply only to Insured and InsuredElectronic
      // forms.
      SetPresetAccidentValues();

      // All stamp validity flags are reset to true so error marks left on the shared stamp by an
      // earlier Validate don't show on the new form; Validate recomputes them.
      doctorStamp.IsElectronicOrganizationNameValid = true;
      doctorStamp.IsElectronicOrganizationBsnrValid = true;
      doctorStamp.IsElectronicOrganizationStreetValid = true;
      doctorStamp.IsElectronicOrganizationHouseNumberValid = true;
      doctorStamp.IsElectronicOrganizationZipCodeValid = true;
      doctorStamp.IsElectronicOrganizationPhoneValid = true;
      doctorStamp.IsElectronicPractitionerIssuingFirstNameValid = true;
      doctorStamp.IsElectronicPractitionerIssuingLastNameValid = true;
      doctorStamp.IsElectronicPractitionerIssuingQualificationJobTitleValid = true;
      doctorStamp.IsElectronicPractitionerIssuingIdentifierValid = true;
      doctorStamp.IsElectronicPractitionerResponsibleFirstNameValid = true;
      doctorStamp.IsElectronicPractitionerResponsibleLastNameValid = true;
      doctorStamp.IsElectronicPractitionerResponsibleQualificationJobTitleValid = true;
      doctorStamp.IsElectronicPractitionerResponsibleIdentifierValid = true;
    }
    /// <summary>
    /// Runs on every add, remove, move or replace in Items. It rebuilds the package lines first,
    /// then recomputes the fee flags: Billable becomes true when the patient is not known to be
    /// under 18 and any item's package has a positive patient payment. Assigning false while
    /// FreeOfCharge is also false leaves Billable true, because its setter never lets both be
    /// false.
    /// </summary>
    void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
      UpdatePackages();
      Billable = Singletons.ViewModels.MainWindow.PatientModel.Patient?.IsAgeUnder18 != true && Items.Any(item => item.Package?.PricePatientPayment > 0);
      // Each of the three following cases forces FreeOfCharge on, which in turn clears Billable:
      // patient payment flagged on the prescription patient, a professional-association insurer,
      // or Bvg.
      if (Singletons.ViewModels.MainWindow.PrescriptionModel?.Patient?.PatientPayment == true) {
        FreeOfCharge = true;
      }
      if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.InsuranceProvider == PatientInsuranceProvider.ProfessionalAssociation) {
        FreeOfCharge = true;
      }
      if (Bvg) {
        FreeOfCharge = true;
      }
      // These computed properties depend on Items but have no setters, so their change is
      // announced by hand.
      RaisePropertyChanged(nameof(ValidTypes));
      RaisePropertyChanged(nameof(DropSpaceItems));
      RaisePropertyChanged(nameof(HasItems1));
      RaisePropertyChanged(nameof(HasItems2));
      RaisePropertyChanged(nameof(HasItems3));
    }
    public string Identifier {
      get { return _Identifier; }
      set { Set(ref _Identifier, value); }
    }
    /// <summary>
    /// Changing the type drives dependent state: Background is re-announced, and on
    /// InsuredElectronic a combination of two or more accident flags is cleared entirely, because
    /// that type keeps at most one. E.g. Accident and OccupationalIllness both set on a Private
    /// form, where the setters don't clear each other, are both cleared on switching to
    /// InsuredElectronic.
    /// </summary>
    public PrescriptionType Type {
      get { return _Type; }
      set {
        Set(ref _Type, value);
        RaisePropertyChanged(nameof(Background));
        if (Type == PrescriptionType.InsuredElectronic && (Accident == true ? 1 : 0) + (WorkAccident == true ? 1 : 0) + (OccupationalIllness == true ? 1 : 0) > 1) {
          Accident = false;
          WorkAccident = false;
          OccupationalIllness = false;
        }
        // Both branches assign Auxiliary, and its setter corrects any value to Type ==
        // InsuredAuxiliary, so after this step Auxiliary matches the new type either way.
        if (Type == PrescriptionType.InsuredAuxiliary && !Auxiliary) {
          Auxiliary = true;
        } else {
          Auxiliary = false;
        }
        // The tooltip shows only for electronic forms when the app config does not use Galsavan
        // for creating electronic prescriptions.
        Singletons.ViewModels.PopupPrescription.ShowToolTip = !Config.App.UseGalsavanForCreationElectronicPrescription && Type == PrescriptionType.InsuredElectronic;
      }
    }
    public bool IsFreeText {
      get { return _IsFreeText; }
      set { Set(ref _IsFreeText, value); }
    }
    public DateTime? RecurringDateFrom1 {
      get { return _RecurringDateFrom1; }
      set { Set(ref _RecurringDateFrom1, value); }
    }
    public DateTime? RecurringDateTo1 {
      get { return _RecurringDateTo1; }
      set { Set(ref _RecurringDateTo1, value); }
    }
    public DateTime? RecurringDateFrom2 {
      get { return _RecurringDateFrom2; }
      set { Set(ref _RecurringDateFrom2, value); }
    }
    public DateTime? RecurringDateTo2 {
      get { return _RecurringDateTo2; }
      set { Set(ref _RecurringDateTo2, value); }
    }
    public DateTime? RecurringDateFrom3 {
      get { return _RecurringDateFrom3; }
      set { Set(ref _RecurringDateFrom3, value); }
    }
    public DateTime? RecurringDateTo3 {
      get { return _RecurringDateTo3; }
      set { Set(ref _RecurringDateTo3, value); }
    }
    public DateTime? RecurringDateFrom4 {
      get { return _RecurringDateFrom4; }
      set { Set(ref _RecurringDateFrom4, value); }
    }
    public DateTime? RecurringDateTo4 {
      get { return _RecurringDateTo4; }
      set { Set(ref _RecurringDateTo4, value); }
    }
    /// <summary>
    /// These four are plain auto-properties: assigning them raises no change notification.
    /// </summary>
    public int RecurringTotal { get; set; }
    public int RecurringIndex { get; set; }
    public DateTime? RecurringDateFrom { get; set; }
    public DateTime? RecurringDateTo { get; set; }
    /// <summary>
    /// Moves the CollectionChanged subscription from the old collection to the new one, so only the
    /// current collection drives Items_CollectionChanged. Replacing the collection itself does not
    /// run that handler; packages are rebuilt only on later collection changes or other setters
    /// that call UpdatePackages.
    /// </summary>
    public ObservableCollection<PrescriptionItem> Items {
      get { return _Items; }
      set {
        if (Items != null) {
          Items.CollectionChanged -= Items_CollectionChanged;
        }
        Set(ref _Items, value);
        if (Items != null) {
          Items.CollectionChanged += Items_CollectionChanged;
        }
      }
    }
    /// <summary>
    /// Status feeds IsSubstitutePrescription and through it MaxItems, so the drop slots and the
    /// package layout are refreshed.
    /// </summary>
    public string Status {
      get { return _Status; }
      set {
        Set(ref _Status, value);
        RaisePropertyChanged(nameof(DropSpaceItems));
          UpdatePackages();
      }
    }
    public string Package1 {
      get { return _Package1; }
      set { Set(ref _Package1, value); }
    }
    public string Package2 {
      get { return _Package2; }
      set { Set(ref _Package2, value); }
    }
    public string Package3 {
      get { return _Package3; }
      set { Set(ref _Package3, value); }
    }
    /// <summary>
    /// The odd free-text lines (1, 3, 5) are product lines and only they rerun UpdatePackages,
    /// which copies both lines of each pair to the items; the even dosage lines only update the
    /// HasItems flags and reach the items on the next UpdatePackages run.
    /// </summary>
    public string FreeText1 {
      get { return _FreeText1; }
      set {
        Set(ref _FreeText1, value);
        RaisePropertyChanged(nameof(HasItems1FreeText));
          UpdatePackages();
      }
    }
    /// <summary>
    /// Set by DetectMissingFreeTextData; starts true so no field is marked before validation.
    /// </summary>
    bool _IsFreeText1Valid = true;
    public bool IsFreeText1Valid {
      get { return _IsFreeText1Valid; }
      set { Set(ref _IsFreeText1Valid, value); }
    }
    public string _FreeText1Amount = "1";
    public string FreeText1Amount {
      get { return _FreeText1Amount; }
      set { Set(ref _FreeText1Amount, value); }
    }
    public string FreeText2 {
      get { return _FreeText2; }
      set {
        Set(ref _FreeText2, value);
        RaisePropertyChanged(nameof(HasItems1FreeText));
      }
    }
    bool _IsFreeText2Valid = true;
    public bool IsFreeText2Valid {
      get { return _IsFreeText2Valid; }
      set { Set(ref _IsFreeText2Valid, value); }
    }
    public string FreeText3 {
      get { return _FreeText3; }
      set {
        Set(ref _FreeText3, value);
        RaisePropertyChanged(nameof(HasItems2FreeText));
          UpdatePackages();
      }
    }
    bool _IsFreeText3Valid = true;
    public bool IsFreeText3Valid {
      get { return _IsFreeText3Valid; }
      set { Set(ref _IsFreeText3Valid, value); }
    }
    public string _FreeText3Amount = "1";
    public string FreeText3Amount {
      get { return _FreeText3Amount; }
      set { Set(ref _FreeText3Amount, value); }
    }
    public string FreeText4 {
      get { return _FreeText4; }
      set {
        Set(ref _FreeText4, value);
        RaisePropertyChanged(nameof(HasItems2FreeText));
      }
    }
    bool _IsFreeText4Valid = true;
    public bool IsFreeText4Valid {
      get { return _IsFreeText4Valid; }
      set { Set(ref _IsFreeText4Valid, value); }
    }
    public string FreeText5 {
      get { return _FreeText5; }
      set {
        Set(ref _FreeText5, value);
        RaisePropertyChanged(nameof(HasItems3FreeText));
          UpdatePackages();
      }
    }
    bool _IsFreeText5Valid = true;
    public bool IsFreeText5Valid {
      get { return _IsFreeText5Valid; }
      set { Set(ref _IsFreeText5Valid, value); }
    }
    public string _FreeText5Amount = "1";
    public string FreeText5Amount {
      get { return _FreeText5Amount; }
      set { Set(ref _FreeText5Amount, value); }
    }
    public string FreeText6 {
      get { return _FreeText6; }
      set {
        Set(ref _FreeText6, value);
        RaisePropertyChanged(nameof(HasItems3FreeText));
      }
    }
    bool _IsFreeText6Valid = true;
    public bool IsFreeText6Valid {
      get { return _IsFreeText6Valid; }
      set { Set(ref _IsFreeText6Valid, value); }
    }

    /// <summary>
    /// True when any line won't fit one printed package line. Product lines count their printed
    /// form: text length plus amount length plus 2 for the "x" and the space, so a 40-character
    /// FreeText1 with amount "12" counts as 44. A null line makes the sum null, and a comparison
    /// with null is false, so empty lines never count as too long.
    /// </summary>
    public bool IsFreeTextAboveMax {
      get {
        return FreeText1?.Length + FreeText1Amount.Length + 2 > PrescriptionModel.PackageLinePrintLength ||
          FreeText2?.Length > PrescriptionModel.PackageLinePrintLength ||
          FreeText3?.Length + FreeText3Amount.Length + 2 > PrescriptionModel.PackageLinePrintLength ||
          FreeText4?.Length > PrescriptionModel.PackageLinePrintLength ||
          FreeText5?.Length + FreeText5Amount.Length + 2 > PrescriptionModel.PackageLinePrintLength ||
          FreeText6?.Length > PrescriptionModel.PackageLinePrintLength;
      }
    }
    /// <summary>
    /// Values pass through Left(500) before storing; null stays null.
    /// </summary>
    public string ElectronicNote {
      get { return _ElectronicNote; }
      set {
        Set(ref _ElectronicNote, value?.Left(500));
      }
    }
    /// <summary>
    /// Electronic free text feeds the paper free-text fields and the first item as well. Only the
    /// first item is touched because an electronic form has MaxItems 1.
    /// </summary>
    public string ElectronicFreeText {
      get { return _ElectronicFreeText; }
      set {
        Set(ref _ElectronicFreeText, value?.Left(500));
        PrescriptionItem item = Items.ElementAtOrDefault(0);
        if (item != null) {
          // Backing fields are written directly so the FreeText setters, which call
          // UpdatePackages, don't run once per line here; one UpdatePackages call follows at the
          // end.
          _FreeText1 = _ElectronicFreeText;
          RaisePropertyChanged(nameof(FreeText1));
          // The dosage line is rebuilt from the first item's dosage rather than kept from an
          // earlier FreeText2.
          _FreeText2 = item.Dosage.ToPrescriptionString(false);
          RaisePropertyChanged(nameof(FreeText2));
          _FreeText3 = null;
          RaisePropertyChanged(nameof(FreeText3));
          _FreeText4 = null;
          RaisePropertyChanged(nameof(FreeText4));
          _FreeText5 = null;
          RaisePropertyChanged(nameof(FreeText5));
          _FreeText6 = null;
          RaisePropertyChanged(nameof(FreeText6));
          item.FreeTextLine1 = _ElectronicFreeText;
        }
          // Passing false stops UpdatePackages from reading the first item's line back into
          // ElectronicFreeText, which would enter this setter again. This call runs even when
          // there is no item.
          UpdatePackages(false);
      }
    }
    public string ElectronicFreeTextPharmForm {
      get { return _ElectronicFreeTextPharmForm; }
      set {
        Set(ref _ElectronicFreeTextPharmForm, value);
      }
    }

    /// <summary>
    /// A pair counts as filled when either of its two lines holds non-whitespace text;
    /// DetectMissingFreeTextData then demands both lines of that pair.
    /// </summary>
    public bool HasItems1FreeText => !string.IsNullOrWhiteSpace(FreeText1) || !string.IsNullOrWhiteSpace(FreeText2);
    public bool HasItems2FreeText => !string.IsNullOrWhiteSpace(FreeText3) || !string.IsNullOrWhiteSpace(FreeText4);
    public bool HasItems3FreeText => !string.IsNullOrWhiteSpace(FreeText5) || !string.IsNullOrWhiteSpace(FreeText6);
    public bool HasItemElectronicFreeText => !string.IsNullOrWhiteSpace(ElectronicFreeText);

    /// <summary>
    /// Amount for the electronic free-text item; UpdatePackages copies it to the first item's
    /// FreeTextAmount.
    /// </summary>
    string _ElectronicFreeTextAmount = "1";
    public string ElectronicFreeTextAmount {
      get { return _ElectronicFreeTextAmount; }
      set { Set(ref _ElectronicFreeTextAmount, value); }
    }
    /// <summary>
    /// FreeOfCharge and Billable form a pair: after any assignment to either, exactly one is true,
    /// and both are false only before the first assignment. Setting one true clears the other;
    /// setting one false while the other is false flips it back to true. E.g. with Billable true,
    /// FreeOfCharge = true runs Billable = false, whose setter then finds FreeOfCharge true and
    /// stops.
    /// </summary>
    public bool FreeOfCharge {
      get { return _FreeOfCharge; }
      set {
        Set(ref _FreeOfCharge, value);
        if (FreeOfCharge && Billable) {
          Billable = false;
        } else if (!FreeOfCharge && !Billable) {
          FreeOfCharge = true;
        }
      }
    }
    /// <summary>
    /// Mirror of the FreeOfCharge setter, with the same pairing rule.
    /// </summary>
    public bool Billable {
      get { return _Billable; }
      set {
        Set(ref _Billable, value);
        if (Billable && FreeOfCharge) {
          FreeOfCharge = false;
        } else if (!Billable && !FreeOfCharge) {
          Billable = true;
        }
      }
    }
    public bool Emergency {
      get { return _Emergency; }
      set { Set(ref _Emergency, value); }
    }
    public bool Misc {
      get { return _Misc; }
      set { Set(ref _Misc, value); }
    }
    /// <summary>
    /// On Insured and InsuredElectronic forms, setting Accident clears WorkAccident and
    /// OccupationalIllness; on other types the flags can be combined.
    /// </summary>
    public bool Accident {
      get { return _Accident; }
      set {
        Set(ref _Accident, value);
        if (Accident) {
          if (Type == PrescriptionType.InsuredElectronic || Type == PrescriptionType.Insured) {
            WorkAccident = false;
            OccupationalIllness = false;
          }
        }
      }
    }
    public bool WorkAccident {
      get { return _WorkAccident; }
      set {
        Set(ref _WorkAccident, value);
        if (WorkAccident) {
          if (Type == PrescriptionType.InsuredElectronic || Type == PrescriptionType.Insured) {
            Accident = false;
            OccupationalIllness = false;
          }
        }
      }
    }
    /// <summary>
    /// This clears the other two only on InsuredElectronic, so on an Insured form
    /// OccupationalIllness can be set beside Accident or WorkAccident until one of those is set
    /// again.
    /// </summary>
    public bool OccupationalIllness {
      get { return _OccupationalIllness; }
      set {
        Set(ref _OccupationalIllness, value);
        if (OccupationalIllness && Type == PrescriptionType.InsuredElectronic) {
          Accident = false;
          WorkAccident = false;
        }
      }
    }
    public bool Bvg {
      get { return _Bvg; }
      set { Set(ref _Bvg, value); }
    }
    /// <summary>
    /// Any assignment ends with Auxiliary equal to Type == InsuredAuxiliary: a mismatching value is
    /// replaced by the nested assignment, which then matches and stops.
    /// </summary>
    public bool Auxiliary {
      get { return _Auxiliary; }
      set {
        Set(ref _Auxiliary, value);
        if (Auxiliary != (Type == PrescriptionType.InsuredAuxiliary)) {
          Auxiliary = (Type == PrescriptionType.InsuredAuxiliary);
        }
      }
    }
    public bool Vaccine {
      get { return _Vaccine; }
      set { Set(ref _Vaccine, value); }
    }
    /// <summary>
    /// A consultation rules out the electronic type: InsuredElectronic is removed from each item's
    /// valid types and an electronic form falls back to Insured, running the Type setter. Clearing
    /// the flag recomputes each item's valid types from its product through GetPrescriptionType.
    /// </summary>
    public bool Consultation {
      get { return _Consultation; }
      set {
        Set(ref _Consultation, value);
        if (_Consultation) {
          foreach (PrescriptionItem item in Items) {
            item.ValidTypes = item.ValidTypes.Where(el => el != PrescriptionType.InsuredElectronic).ToArray();
          }
          RaisePropertyChanged(nameof(ValidTypes));
          if (Type == PrescriptionType.InsuredElectronic) {
            Type = PrescriptionType.Insured;
          }
        } else {
          foreach (PrescriptionItem item in Items) {
            // Items without a product, such as free-text items, keep their current valid types.
            if (item.Product == null) {
              continue;
            }
            PrescriptionModel.GetPrescriptionType(item.Product, item.Product.AssociatedProductThin, item.Package, out PrescriptionType _, out PrescriptionType[] validTypes);
            item.ValidTypes = validTypes;
          }
          RaisePropertyChanged(nameof(ValidTypes));
        }
      }
    }
    public bool Justification {
      get { return _Justification; }
      set { Set(ref _Justification, value); }
    }
    public bool ThalidomideConfirmed1 {
      get { return _ThalidomideConfirmed1; }
      set { Set(ref _ThalidomideConfirmed1, value); }
    }
    public bool ThalidomideConfirmed2 {
      get { return _ThalidomideConfirmed2; }
      set { Set(ref _ThalidomideConfirmed2, value); }
    }
    /// <summary>
    /// Same pairing as FreeOfCharge and Billable: after any assignment to either label flag exactly
    /// one is true, which is what the XOR check in Validate expects.
    /// </summary>
    public bool ThalidomideInLabel {
      get { return _ThalidomideInLabel; }
      set {
        Set(ref _ThalidomideInLabel, value);
        if (ThalidomideInLabel && ThalidomideOffLabel) {
          ThalidomideOffLabel = false;
        } else if (!ThalidomideInLabel && !ThalidomideOffLabel) {
          ThalidomideInLabel = true;
        }
      }
    }
    public bool ThalidomideOffLabel {
      get { return _ThalidomideOffLabel; }
      set {
        Set(ref _ThalidomideOffLabel, value);
        if (ThalidomideOffLabel && ThalidomideInLabel) {
          ThalidomideInLabel = false;
        } else if (!ThalidomideOffLabel && !ThalidomideInLabel) {
          ThalidomideOffLabel = true;
        }
      }
    }
    public byte[] ElectronicPrint { get; set; }
    public string ElectronicDocumentGuid { get; set; }
    public string ElectronicTaskId { get; set; }
    public string ElectronicAccessCode { get; set; }
    /// <summary>
    /// Proxies the first item's AutIdem; reads false and ignores writes when that item doesn't
    /// exist. UpdatePackages re-announces all three because item positions can shift.
    /// </summary>
    public bool AutIdem1 {
      get { return Items.Count > 0 && Items[0].AutIdem; }
      set {
        if (Items.Count > 0) {
          Items[0].AutIdem = value;
        }
      }
    }

    public bool AutIdem2 {
      get { return Items.Count > 1 && Items[1].AutIdem; }
      set {
        if (Items.Count > 1) {
          Items[1].AutIdem = value;
        }
      }
    }

    public bool AutIdem3 {
      get { return Items.Count > 2 && Items[2].AutIdem; }
      set {
        if (Items.Count > 2) {
          Items[2].AutIdem = value;
        }
      }
    }
    public byte[] ElectronicBundle { get; set; }
    /// <summary>
    /// Kept to Left(8), the width of the "dd.MM.yy" format that Validate parses.
    /// </summary>
    public string AccidentDate {
      get { return _AccidentDate; }
      set { Set(ref _AccidentDate, value?.Left(8)); }
    }
    /// <summary>
    /// Passed through Left(30) before storing; null stays null.
    /// </summary>
    public string AccidentPlace {
      get { return _AccidentPlace; }
      set { Set(ref _AccidentPlace, value?.Left(30)); }
    }
    public string DosageInstructions {
      get { return _DosageInstructions; }
      set { Set(ref _DosageInstructions, value); }
    }
    public bool DosageFlag {
      get { return _DosageFlag; }
      set { Set(ref _DosageFlag, value); }
    }
    /// <summary>
    /// Three items fit on most forms; Thalidomide, InsuredElectronic and DiGA forms, substitute
    /// prescriptions and artificial insemination take one. DropSpaceItems, the package layout and
    /// the star padding on printed pages build on this value.
    /// </summary>
    public int MaxItems {
      get {
        if (Type != PrescriptionType.Thalidomide && Type != PrescriptionType.InsuredElectronic && Type != PrescriptionType.DiGA && !IsSubstitutePrescription && !IsArtificialInsemination) {
          return 3;
        }
        return 1;
      }
    }
    /// <summary>
    /// Substitute when Status has exactly seven characters and its sixth (index 5) is '1'; a null
    /// status or one of another length is never substitute.
    /// </summary>
    public bool IsSubstitutePrescription { get => Status?.Length == 7 && Status[5] == '1'; }
    /// <summary>
    /// True when the first item is marked for artificial insemination or the FHIR-derived flag is
    /// true; a null flag counts as false.
    /// </summary>
    public bool IsArtificialInsemination { get => Items?.FirstOrDefault()?.SubstituteType == PrescriptionSubstituteType.ArtificialInsemination || IsFhirArtificialInsemination == true; }
    public bool? IsFhirArtificialInsemination { get; set; }
    /// <summary>
    /// Layout flags for the form view. A dosage note on the first item takes the second package
    /// line, so with two items the second item moves to the third slot: HasItems3 instead of
    /// HasItems2.
    /// </summary>
    public bool HasItems1 => Items.Count == 1;
    public bool HasItems2 => Items.Count >= 2 && !Items[0].Dosage.IsNoteSelected;
    public bool HasItems3 => (Items.Count >= 2 && Items[0].Dosage.IsNoteSelected) || Items.Count == 3;
    public bool HasHmvProduct => Items.Any(product => product.HmvProduct != null);
    public bool HasVaccine => Items.Any(item => item.Product?.IsVaccine == true);
    /// <summary>
    /// A new brush is created on each read. Types without a case throw InvalidOperationException,
    /// so a new PrescriptionType needs an entry here.
    /// </summary>
    public Brush Background {
      get {
        Color color = Type switch {
          PrescriptionType.Insured => GalsavanColors.PrescriptionInsured,
          PrescriptionType.DiGA => GalsavanColors.PrescriptionInsured,
          PrescriptionType.Private => GalsavanColors.PrescriptionPrivate,
          PrescriptionType.Green => GalsavanColors.PrescriptionGreen,
          PrescriptionType.Narcotic => GalsavanColors.PrescriptionNarcotic,
          PrescriptionType.Thalidomide => GalsavanColors.PrescriptionThalidomide,
          PrescriptionType.InsuredElectronic => GalsavanColors.PrescriptionElectronic,
          PrescriptionType.InsuredAuxiliary => GalsavanColors.PrescriptionInsured,
          _ => throw new InvalidOperationException()
        };
        return new SolidColorBrush(color);
      }
    }
    /// <summary>
    /// Union of the items' valid types without duplicates, sorted; empty when there are no items.
    /// Being a union, a type listed here need not suit every item.
    /// </summary>
    public PrescriptionType[] ValidTypes {
      get {
        return Items
        .SelectMany(item => item.ValidTypes).Distinct()
        .Sort()
        .ToArray();
      }
    }
    /// <summary>
    /// One empty placeholder per free item slot, e.g. two for MaxItems 3 and one item; null on
    /// free-text forms or when the form is full.
    /// </summary>
    public object[] DropSpaceItems {
      get {
        return IsFreeText || Items.Count >= MaxItems ? null : new object[MaxItems - Items.Count];
      }
    }

    /// <summary>
    /// These flags start true so nothing shows as invalid before Validate runs; Validate and
    /// DetectMissingFreeTextData rewrite them.
    /// </summary>
    bool _IsStatusValid = true;
    public bool IsStatusValid {
      get { return _IsStatusValid; }
      set { Set(ref _IsStatusValid, value); }
    }
    bool _IsAccidentDateValid = true;
    public bool IsAccidentDateValid {
      get { return _IsAccidentDateValid; }
      set { Set(ref _IsAccidentDateValid, value); }
    }
    bool _IsAccidentPlaceValid = true;
    public bool IsAccidentPlaceValid {
      get { return _IsAccidentPlaceValid; }
      set { Set(ref _IsAccidentPlaceValid, value); }
    }
    bool _IsInvalidInsuranceForAccidentState = false;
    public bool IsInvalidInsuranceForAccidentState {
      get { return _IsInvalidInsuranceForAccidentState; }
      set { Set(ref _IsInvalidInsuranceForAccidentState, value); }
    }

    public string OriginalIdentifier { get; set; }
    public string ElectronicCanNotDruckMessage { get; set; }

    /// <summary>
    /// Rebuilds the three display package lines and syncs free-text data into the items. Several
    /// steps act on other documents or on this one's Type: a substitute prescription holds one
    /// item, so a multi-item document owning the first item is split; in the plain case an item
    /// whose valid types exclude the current Type changes Type, and a dosage note that doesn't fit
    /// splits that item off. The flag only controls whether ElectronicFreeText is read back from
    /// the first item.
    /// </summary>
    public void UpdatePackages(bool refreshElectronicFreeText = true) {
      // If the document that owns this form's first item has more than one item, that item is
      // split out so the substitute prescription stands alone.
      if (IsSubstitutePrescription) {
        PrescriptionDocument firstItemDocument = Singletons.ViewModels.MainWindow.PrescriptionModel.GetDocumentFromItem(Items.FirstOrDefault());
        if (firstItemDocument?.Items.Count > 1) {
          Singletons.ViewModels.MainWindow.PrescriptionModel.SplitDocument(Items.FirstOrDefault());
        }
      }
      // Paper free text: product line, dosage line and amount of each pair go to items 1 to 3 in
      // order; missing items are skipped.
      if (IsFreeText && Type != PrescriptionType.InsuredElectronic) {
        PrescriptionItem itemA = Items.ElementAtOrDefault(0);
        PrescriptionItem itemB = Items.ElementAtOrDefault(1);
        PrescriptionItem itemC = Items.ElementAtOrDefault(2);
        if (itemA != null) {
          itemA.FreeTextLine1 = FreeText1;
          itemA.FreeTextLine2 = FreeText2;
          itemA.FreeTextAmount = FreeText1Amount;
        }
        if (itemB != null) {
          itemB.FreeTextLine1 = FreeText3;
          itemB.FreeTextLine2 = FreeText4;
          itemB.FreeTextAmount = FreeText3Amount;
        }
        if (itemC != null) {
          itemC.FreeTextLine1 = FreeText5;
          itemC.FreeTextLine2 = FreeText6;
          itemC.FreeTextAmount = FreeText5Amount;
        }
      }
      // Electronic free text flows the other way: a non-empty first line on the first item updates
      // ElectronicFreeText unless refreshElectronicFreeText is false, and the amount is pushed to
      // the item.
      if (IsFreeText && Type == PrescriptionType.InsuredElectronic) {
        PrescriptionItem itemA = Items.ElementAtOrDefault(0);
        if (itemA != null) {
          if (!itemA.FreeTextLine1.IsNullOrEmpty() && refreshElectronicFreeText) {
            ElectronicFreeText = itemA.FreeTextLine1;
          }
          itemA.FreeTextAmount = ElectronicFreeTextAmount;
        }
      }
      if (Type == PrescriptionType.DiGA && Items.Count > 0) {
        if (Items[0].Type == PrescriptionItemType.DiGA) {
          string[] lines = PrescriptionModel.GetPrescriptionString(Items.Count > 0 ? Items[0] : null, this.Type).SplitToLines();
          Package1 = lines[0];
          Package2 = lines[2];
          Package3 = lines[4];
        }
      } else {
        // GetPrescriptionString receives null when Items is empty.
        Package1 = PrescriptionModel.GetPrescriptionString(Items.Count > 0 ? Items[0] : null, this.Type);
        bool hasNoSubstituteType = Items?.FirstOrDefault()?.SubstituteType == PrescriptionSubstituteType.None;
        PrescriptionItem item = Items?.FirstOrDefault();

        // This condition is true exactly when IsSubstitutePrescription is. The first item is
        // marked as substitute regulation, Package2 gets the fixed substitute text and Package3
        // the dosage note when one is selected.
        if ((IsSubstitutePrescription && hasNoSubstituteType) || IsSubstitutePrescription) {
          if (item != null) {
            item.SubstituteType = PrescriptionSubstituteType.SubstituteRegulation;
            Package2 = "Ersatzverordnung nach § 31 Absatz 3 Satz 7 SGB V";
            Package3 = item?.Dosage.IsNoteSelected == true ? item?.Dosage.Note : null;
          }
        } else if (IsArtificialInsemination) {
          if (item != null) {
            item.SubstituteType = PrescriptionSubstituteType.ArtificialInsemination;
            Package2 = "Verordnung nach § 27a SGB V";
            Package3 = item.Dosage.IsNoteSelected ? item.Dosage.Note : null;
          }
        } else {

          // Plain case. Each item loses any substitute marking and, when its product has an
          // associated thin product, gets its valid types recomputed. If Type is not among them,
          // Type becomes Narcotic when any item allows Narcotic, otherwise the item's first valid
          // type, so that list must not be empty. Setting Type runs its setter, so accident flags
          // and Auxiliary can change during the loop.
          for (int i = 0; i < Items.Count; i++) {
            PrescriptionItem item1 = Items[i];
            item1.SubstituteType = PrescriptionSubstituteType.None;
            if (item1.Product?.AssociatedProductThin != null) {
              PrescriptionModel.GetPrescriptionType(item1.Product, item1.Product.AssociatedProductThin, item1.Package, out PrescriptionType defaultType, out PrescriptionType[] validTypes);
              item1.ValidTypes = validTypes;
              if (!validTypes.Any(el => el == Type)) {
                if (Items.FirstOrDefault(x => x.ValidTypes.Contains(PrescriptionType.Narcotic)) == null) {
                  Type = validTypes.First();
                } else {
                  Type = PrescriptionType.Narcotic;
                }
              }
            }
            // Slot layout from the first item: with a dosage note, Package2 is that note and
            // Package3 the third item; without one, Package2 and Package3 are items 2 and 3. E.g.
            // A with a note and B without: Package1 = A, Package2 = A's note, and the i == 1 pass
            // then sets Package3 = B.
            if (i == 0) {
              if (item1.Dosage.IsNoteSelected) {
                Package2 = item1.Dosage.Note;
                Package3 = PrescriptionModel.GetPrescriptionString(Items.Count > 2 ? Items[2] : null, this.Type);
              } else {
                Package2 = PrescriptionModel.GetPrescriptionString(Items.Count > 1 ? Items[1] : null, this.Type);
                Package3 = PrescriptionModel.GetPrescriptionString(Items.Count > 2 ? Items[2] : null, this.Type);
              }
            }
            // Second item: two notes don't fit, so the second item is split off; a note only on
            // the second item puts item 2 in Package2 and its note in Package3.
            if (i == 1) {
              if (Items[0].Dosage.IsNoteSelected && !item1.Dosage.IsNoteSelected) {
                Package3 = PrescriptionModel.GetPrescriptionString(Items.Count > 1 ? Items[1] : null, this.Type);
              } else if (Items[0].Dosage.IsNoteSelected && item1.Dosage.IsNoteSelected) {
                Singletons.ViewModels.MainWindow.PrescriptionModel.SplitDocument(item1);
              }
              else if (!Items[0].Dosage.IsNoteSelected && item1.Dosage.IsNoteSelected) {
                Package2 = PrescriptionModel.GetPrescriptionString(Items.Count > 1 ? Items[1] : null, this.Type);
                Package3 = item1.Dosage.Note;
              }
              else {
                Package2 = PrescriptionModel.GetPrescriptionString(Items.Count > 1 ? Items[1] : null, this.Type);
                Package3 = PrescriptionModel.GetPrescriptionString(Items.Count > 2 ? Items[2] : null, this.Type);
              }
            }
            // A third item fits only when no item has a note; otherwise it is split off.
            if (i == 2) {
              if (Items.Any(product => product.Dosage.IsNoteSelected)) {
                Singletons.ViewModels.MainWindow.PrescriptionModel.SplitDocument(item1);
              }
              else {
                Package2 = PrescriptionModel.GetPrescriptionString(Items.Count > 1 ? Items[1] : null, this.Type);
                Package3 = PrescriptionModel.GetPrescriptionString(Items.Count > 2 ? Items[2] : null, this.Type);
              }
            }
          }
        }
      }
      // Aut idem and layout flags depend on item positions, which the steps above may have
      // changed.
      RaisePropertyChanged(nameof(AutIdem1));
      RaisePropertyChanged(nameof(AutIdem2));
      RaisePropertyChanged(nameof(AutIdem3));
      RaisePropertyChanged(nameof(HasItems1));
      RaisePropertyChanged(nameof(HasItems2));
      RaisePropertyChanged(nameof(HasItems3));
    }
    /// <summary>
    /// Checks the form and returns true when no invalid field remains. It also normalizes accident
    /// date and place through WellformString, rewrites the valid flags on this document and on the
    /// shared doctor stamp, and lists the display names of failing fields in invalidFields.
    /// isShowPopup is true for electronic forms with an invalid stamp or status.
    /// </summary>
    public bool Validate(out List<InvalidField> invalidFields, out bool isShowPopup) {
      isShowPopup = false;
      AccidentDate = WellformString(AccidentDate, true);
      AccidentPlace = WellformString(AccidentPlace, true);
      PatientInsuranceProvider currentUserInsuranceProvider = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient?.InsuranceProvider ?? PatientInsuranceProvider.None;
      // A mismatch either way is an error: an accident insurer (ProfessionalAssociation or
      // AccidentPayor) without WorkAccident or OccupationalIllness, or one of those flags with
      // another insurer. A plain Accident does not count, so AccidentPayor with only Accident set
      // is flagged.
      bool isAccidentSelected = currentUserInsuranceProvider == PatientInsuranceProvider.ProfessionalAssociation || currentUserInsuranceProvider == PatientInsuranceProvider.AccidentPayor;
      bool isAccidentChecked = WorkAccident || OccupationalIllness;
      bool isInvalidInsuranceForAccident = isAccidentSelected != isAccidentChecked;

      // && binds tighter than ||, so the status passes when any one holds: a Private or Green
      // form; a loaded patient whose insurer is neither None nor NationalHealthInsurance; a Status
      // passing DataValidation.Mandatory and PrescriptionDocumentStatus; a consultation on an
      // Insured form; or an Insured or InsuredElectronic form for a ProfessionalAssociation
      // patient.
      IsStatusValid = Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green) ||
                   Singletons.ViewModels.MainWindow.PrescriptionModel.Patient is PrescriptionPatient patient &&
                   patient.InsuranceProvider != PatientInsuranceProvider.None &&
                   patient.InsuranceProvider != PatientInsuranceProvider.NationalHealthInsurance ||
                   (DataValidation.Mandatory(Status) &&
                   DataValidation.PrescriptionDocumentStatus(Status)) ||
                   (Consultation && Type == PrescriptionType.Insured) ||
                   Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.InsuredElectronic) &&
                   Singletons.ViewModels.MainWindow.PrescriptionModel.Patient?.InsuranceProvider == PatientInsuranceProvider.ProfessionalAssociation;

      // On Insured, Narcotic and InsuredElectronic forms, Accident or WorkAccident requires a date
      // parsed as dd.MM.yy that is not after today; otherwise, OccupationalIllness alone included,
      // the date must be blank. Other types skip the check.
      if (Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.Narcotic, PrescriptionType.InsuredElectronic) && (Accident || WorkAccident)) {
        IsAccidentDateValid = (AccidentDate.ToDateTime("dd.MM.yy") is DateTime accidentDate && accidentDate.Date <= DateTime.Today);
      } else if (Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.Narcotic, PrescriptionType.InsuredElectronic)) {
        IsAccidentDateValid = AccidentDate.IsNullOrWhiteSpace();
      } else {
        IsAccidentDateValid = true;
      }

      // Same scheme for the place: required with WorkAccident, required blank otherwise on those
      // three types, not checked on others.
      if (Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.Narcotic, PrescriptionType.InsuredElectronic) && WorkAccident) {
        IsAccidentPlaceValid = !AccidentPlace.IsNullOrWhiteSpace();
      } else if (Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.Narcotic, PrescriptionType.InsuredElectronic)) {
        IsAccidentPlaceValid = AccidentPlace.IsNullOrWhiteSpace();
      } else {
        IsAccidentPlaceValid = true;
      }
      // Stored so the view can mark the insurance conflict; only the three accident-capable types
      // report it.
      IsInvalidInsuranceForAccidentState = Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.Narcotic, PrescriptionType.InsuredElectronic) && isInvalidInsuranceForAccident;

      // Stamp checks apply only to InsuredElectronic forms; every other type marks each stamp
      // field valid. The four responsible-person fields are checked only when a responsible
      // practitioner exists.
      var doctorStamp = Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp;
      doctorStamp.IsElectronicOrganizationNameValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicOrganizationName.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicOrganizationBsnrValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicOrganizationIdentifier.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicOrganizationStreetValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicOrganizationStreet.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicOrganizationHouseNumberValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicOrganizationHouseNumber.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicOrganizationZipCodeValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicOrganizationZipCode.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicOrganizationPhoneValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicOrganizationPhone.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicPractitionerIssuingFirstNameValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicPractitionerIssuingFirstName.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicPractitionerIssuingLastNameValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicPractitionerIssuingLastName.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicPractitionerIssuingQualificationJobTitleValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicPractitionerIssuingQualificationJobTitle.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicPractitionerIssuingIdentifierValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.ElectronicPractitionerIssuingIdentifier.IsNullOrWhiteSpace();
      doctorStamp.IsElectronicPractitionerResponsibleFirstNameValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.IsElectronicPractitionerResponsibleExists || (doctorStamp.IsElectronicPractitionerResponsibleExists && !doctorStamp.ElectronicPractitionerResponsibleFirstName.IsNullOrWhiteSpace());
      doctorStamp.IsElectronicPractitionerResponsibleLastNameValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.IsElectronicPractitionerResponsibleExists || (doctorStamp.IsElectronicPractitionerResponsibleExists && !doctorStamp.ElectronicPractitionerResponsibleLastName.IsNullOrWhiteSpace());
      doctorStamp.IsElectronicPractitionerResponsibleQualificationJobTitleValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.IsElectronicPractitionerResponsibleExists || (doctorStamp.IsElectronicPractitionerResponsibleExists && !doctorStamp.ElectronicPractitionerResponsibleQualificationJobTitle.IsNullOrWhiteSpace());
      doctorStamp.IsElectronicPractitionerResponsibleIdentifierValid = Type != PrescriptionType.InsuredElectronic || !doctorStamp.IsElectronicPractitionerResponsibleExists || (doctorStamp.IsElectronicPractitionerResponsibleExists && !doctorStamp.ElectronicPractitionerResponsibleIdentifier.IsNullOrWhiteSpace());

      // Valid fields contribute null entries, filtered out below. The dosage entry fails unless
      // the form is a consultation on Insured or Narcotic, or each item has an HMV product, a
      // dosage mode other than None, or a product not marked as a medicine product; an item
      // without a product passes too, since null != false.
      invalidFields = [
        IsStatusValid ? null : new InvalidField("Status"),
        IsAccidentDateValid ? null : new InvalidField("Unfalltag"),
        IsAccidentPlaceValid ? null : new InvalidField("Unfallbetrieb"),
        Type != PrescriptionType.Thalidomide || ThalidomideConfirmed1 ? null : new InvalidField("Sicherheitsbestimmungen wurden eingehalten"),
        Type != PrescriptionType.Thalidomide || ThalidomideConfirmed2 ? null : new InvalidField("Patient(in) wurde Informationsmaterial ausgehändigt"),
        Type != PrescriptionType.Thalidomide || ThalidomideInLabel ^ ThalidomideOffLabel ? null : new InvalidField("In-Label / Off-Label"),
            !((Type.EqualsAny(PrescriptionType.Insured, PrescriptionType.Narcotic) && Consultation) ||
            Items.All(item => item.HmvProduct != null || item.Dosage.Mode != DosageMode.None || item.Product?.IsMedicineProduct != false)) ? new InvalidField("Dosierungsangabe") :  null,
        doctorStamp.IsElectronicOrganizationNameValid ? null : new InvalidField("Betriebsstätte Name"),
        doctorStamp.IsElectronicOrganizationZipCodeValid ? null : new InvalidField("Betriebsstätte PLZ"),
        doctorStamp.IsElectronicOrganizationPhoneValid ? null : new InvalidField("Betriebsstätte Telefonnummer"),
        doctorStamp.IsElectronicPractitionerIssuingFirstNameValid ? null : new InvalidField("Ausstellende Person Vorname"),
        doctorStamp.IsElectronicPractitionerIssuingLastNameValid ? null : new InvalidField("Ausstellende Person Nachname"),
        doctorStamp.IsElectronicPractitionerIssuingQualificationJobTitleValid? null : new InvalidField("Ausstellende Person Berufsbezeichnung"),
        doctorStamp.IsElectronicPractitionerIssuingIdentifierValid ? null : new InvalidField("(Z)ANR Ausstellende Person"),
        doctorStamp.IsElectronicPractitionerResponsibleFirstNameValid ? null : new InvalidField("Verantwortliche Person Vorname"),
        doctorStamp.IsElectronicPractitionerResponsibleLastNameValid ? null : new InvalidField("Verantwortliche Person Nachname"),
        doctorStamp.IsElectronicPractitionerResponsibleQualificationJobTitleValid? null : new InvalidField("Verantwortliche Person Berufsbezeichnung"),
        doctorStamp.IsElectronicPractitionerResponsibleIdentifierValid ? null : new InvalidField("(Z)ANR Verantwortliche Person"),
        IsInvalidInsuranceForAccidentState ? new InvalidField(WorkAccident ? "Für einen Arbeitsunfall sind nur die Versicherungsarten 'Berufsgenossenschaft (BG)' oder 'Unfallkasse (UK)' zulässig." : OccupationalIllness ? "Für eine Berufskrankheit sind nur die Versicherungsarten 'Berufsgenossenschaft (BG)' oder 'Unfallkasse (UK)' zulässig." : "Die Versicherungsarten 'Berufsgenossenschaft (BG)' und 'Unfallkasse (UK)' sind nur bei Arbeitsunfall oder Berufskrankheit zulässig.") : null,
      ];
      // Free-text pair checks are appended to the same list.
      invalidFields = DetectMissingFreeTextData(invalidFields);
      // Nulls and duplicates are dropped, duplicates as judged by InvalidField's equality. Under
      // the substitute procedure only fields flagged RequieredForSubstituteProcedure remain; of
      // the fields built here, only the three free-text dosage entries carry that flag.
      invalidFields = invalidFields.ExceptNull().Distinct().Where(field => (field.RequieredForSubstituteProcedure && UseSubstituteProcedure) || !UseSubstituteProcedure).ToList();

      // Computed before the substitute override below, so the popup still reflects the real status
      // result.
      isShowPopup = (Type == PrescriptionType.InsuredElectronic && (!doctorStamp.IsValid || !IsStatusValid));
      
      // The Status entry was already filtered out in this mode; this only clears its mark.
      if (UseSubstituteProcedure) {
        IsStatusValid = true;
      }
      return invalidFields.None();
    }

    /// <summary>
    /// For each of the three free-text pairs holding any text, both lines must be non-empty: a
    /// missing product line adds "Produkt n", a missing dosage line adds "Dosierungsangabe n"
    /// flagged for the substitute procedure. Pairs without text get their marks reset to true.
    /// Green forms skip all checks and keep their flags. The passed list is extended and returned.
    /// </summary>
    private List<InvalidField> DetectMissingFreeTextData(List<InvalidField> invalidFields) {
      if (Type != PrescriptionType.Green) {
        if (HasItems1FreeText) {
          if (string.IsNullOrEmpty(FreeText1)) {
            invalidFields.Add(new InvalidField("Produkt 1"));
            IsFreeText1Valid = false;
          } else {
            IsFreeText1Valid = true;
          }
          if (string.IsNullOrEmpty(FreeText2)) {
            invalidFields.Add(new InvalidField("Dosierungsangabe 1") { RequieredForSubstituteProcedure = true });
            IsFreeText2Valid = false;
          } else {
            IsFreeText2Valid = true;
          }
        }
        else {
          IsFreeText1Valid = true;
          IsFreeText2Valid = true;
        }

        if (HasItems2FreeText) {
          if (string.IsNullOrEmpty(FreeText3)) {
            invalidFields.Add(new InvalidField("Produkt 2"));
            IsFreeText3Valid = false;
          } else {
            IsFreeText3Valid = true;
          }
          if (string.IsNullOrEmpty(FreeText4)) {
            invalidFields.Add(new InvalidField("Dosierungsangabe 2") { RequieredForSubstituteProcedure = true });
            IsFreeText4Valid = false;
          } else {
            IsFreeText4Valid = true;
          }
        } else {
          IsFreeText3Valid = true;
          IsFreeText4Valid = true;
        }

        if (HasItems3FreeText) {
          if (string.IsNullOrEmpty(FreeText5)) {
            invalidFields.Add(new InvalidField("Produkt 3"));
            IsFreeText5Valid = false;
          } else {
            IsFreeText5Valid = true;
          }
          if (string.IsNullOrEmpty(FreeText6)) {
            invalidFields.Add(new InvalidField("Dosierungsangabe 3") { RequieredForSubstituteProcedure = true });
            IsFreeText6Valid = false;
          } else {
            IsFreeText6Valid = true;
          }
        } else {
          IsFreeText5Valid = true;
          IsFreeText6Valid = true;
        }
      }
      return invalidFields;
    }
    /// <summary>
    /// Lays the form out on printable pages of six package lines, each page getting the header
    /// flags through NewDocument. Fitting free text and substitute or artificial insemination forms
    /// give one page; otherwise items are spread over pages. The item branches call UpdatePackages
    /// first, so printing can change Type or split items off.
    /// </summary>
    public PrintablePrescriptionDocument[] GetPrintableDocuments() {
      PrintablePrescriptionDocument NewDocument() =>
        new(Type) {
          Auxiliary = Auxiliary,
          Status = Status,
          FreeOfCharge = FreeOfCharge,
          Billable = Billable,
          Emergency = Emergency,
          Misc = Misc,
          Accident = Accident,
          WorkAccident = WorkAccident,
          Bvg = Bvg,
          Vaccine = Vaccine,
          Consultation = Consultation,
          Justification = Justification,
          ThalidomideInLabel = ThalidomideInLabel,
          ThalidomideOffLabel = ThalidomideOffLabel,
          AccidentDate = AccidentDate,
          AccidentPlace = AccidentPlace,
        };

      void AddStarPadding(int usedLines, PrintablePrescriptionDocument document) {
        for (int y = usedLines + 1; y < MaxItems * 2; y += 2) {
          document.SetPackageLine(y, "*  *  *  *  *  *  *  *  *  *  *  *");
        }
      }

      // Paper free text: product lines go to Package1, 3 and 5 as "{Amount}x {Text}", only the
      // text when the amount is empty and the star filler when the line is empty; dosage lines go
      // to Package2, 4 and 6. E.g. amount "2" and text X print "2x X".
      if (IsFreeText && !IsFreeTextAboveMax) {
        PrintablePrescriptionDocument document = NewDocument();
        document.Package1 = string.IsNullOrEmpty(FreeText1) ? "*  *  *  *  *  *  *  *  *  *  *  *" : string.IsNullOrEmpty(FreeText1Amount) ? FreeText1 : $"{FreeText1Amount}x {FreeText1}";
        document.Package2 = FreeText2;
        document.Package3 = string.IsNullOrEmpty(FreeText3) ? "*  *  *  *  *  *  *  *  *  *  *  *" : string.IsNullOrEmpty(FreeText3Amount) ? FreeText3 : $"{FreeText3Amount}x {FreeText3}";
        document.Package4 = FreeText4;
        document.Package5 = string.IsNullOrEmpty(FreeText5) ? "*  *  *  *  *  *  *  *  *  *  *  *" : string.IsNullOrEmpty(FreeText5Amount) ? FreeText5 : $"{FreeText5Amount}x {FreeText5}";
        document.Package6 = FreeText6;
        return [document];
      } else if (Type.EqualsNone(PrescriptionType.Private, PrescriptionType.Green) && IsSubstitutePrescription || IsArtificialInsemination) {
        PrintablePrescriptionDocument document = NewDocument();
        document.AutIdem1 = AutIdem1;

        string[] lines = PrescriptionModel.GetPrescriptionStringLines(Items[0], Type);
        // More than four item lines don't fit below the header, and the caller gets null instead
        // of pages.
        if (lines.Length > 4) return null;
        if (IsSubstitutePrescription) {
          document.SetPackageLine(0, "Ersatzverordnung nach");
          document.SetPackageLine(1, "§ 31 Absatz 3 Satz 7 SGB V");
        }
        else if (IsArtificialInsemination)
        {
          document.SetPackageLine(0, "Verordnung nach § 27a SGB V");
        }
        for (int i = 0; i < lines.Length; i++) {
          document.SetPackageLine(i + (lines.Length <= 3 ? 3 : 2), lines[i]);
        }
        return [document];
      }
      else {
        // If any single item needs more lines than MaxItems * 2, items are written line by line
        // across pages, a new page starting after six lines. E.g. an InsuredElectronic form
        // (MaxItems 1) with a three-line item takes this path.
        bool itemsLineExeedsQuotaCount = Items.Any(item => PrescriptionModel.GetPrescriptionStringLines(item, this.Type).Length > MaxItems * 2);
        if (itemsLineExeedsQuotaCount) {
          List<PrintablePrescriptionDocument> documents = new();
          PrintablePrescriptionDocument document = NewDocument();
          documents.Add(document);
          UpdatePackages();
          // On free-text forms only items flagged as free text are printed.
          IEnumerable<PrescriptionItem> items = IsFreeText ? Items.Where(i => i.IsFreeText == true).ToObservableCollection() : Items;
          int usedLines = 0;

          foreach (PrescriptionItem item in items) {
            foreach (string line in PrescriptionModel.GetPrescriptionStringLines(item, Type)) {
              if (usedLines > 5) {
                document = NewDocument();
                documents.Add(document);
                usedLines = 0;
              }
              document.SetPackageLine(usedLines++, line);
            }
          }
          AddStarPadding(usedLines, document);
          return documents.ToArray();
        } else {
          List<PrintablePrescriptionDocument> documents = new();
          PrintablePrescriptionDocument document = NewDocument();
          documents.Add(document);
          int usedLines = 0;
          {
            UpdatePackages();
            // Here free-text forms also print items that only carry free text (HasFreeText).
            IEnumerable<PrescriptionItem> items = IsFreeText ? Items.Where(i => i.IsFreeText == true || i.HasFreeText).ToObservableCollection() : Items;
            foreach (PrescriptionItem item in items) {
              string[] lines = PrescriptionModel.GetPrescriptionStringLines(item, Type);
              if (usedLines + lines.Length > 6) {
                AddStarPadding(usedLines, document);
                document = NewDocument();
                documents.Add(document);
                usedLines = 0;
              }
              document.SetAutIdem(usedLines / 2, item.AutIdem);
              foreach (string line in lines) {
                document.SetPackageLine(usedLines++, line);
              }
              // Rounding up to even keeps the next item on its own slot boundary.
              if (usedLines % 2 != 0) {
                usedLines++;
              }
            }
            AddStarPadding(usedLines, document);
            return documents.ToArray();
          }
        }
      }
    }
    /// <summary>
    /// Undoes the substitute marking on the first item and restores its valid types from its
    /// product; does nothing when there is no item or it has no product.
    /// </summary>
    public void ClearSubstituteType() {
      PrescriptionItem item = Items?.FirstOrDefault();
      if (item?.Product != null) {
        PrescriptionModel.GetPrescriptionType(item.Product, item.Product.AssociatedProductThin, item.Package, out PrescriptionType _, out PrescriptionType[] validTypes);
        item.ValidTypes = validTypes;
        item.SubstituteType = PrescriptionSubstituteType.None;
      }
    }
    /// <summary>
    /// Applies the prescription model's preset accident values to Insured and InsuredElectronic
    /// forms only. The accident kind is preset only when neither Accident nor WorkAccident is set
    /// yet; the place only for a work accident with an empty place, the date whenever it is empty.
    /// Presets go through the normal setters, so their truncation and flag clearing apply.
    /// </summary>
    public void SetPresetAccidentValues() {
      if ((Type == PrescriptionType.Insured || Type == PrescriptionType.InsuredElectronic) && !Accident && !WorkAccident) {
        switch (Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueIsAccident) {
        case GalsavanAccidentType.AccidentDone:
          Accident = true;
          break;
        case GalsavanAccidentType.WorkAccident:
          WorkAccident = true;
          break;
        case GalsavanAccidentType.OccupationalIllness:
          OccupationalIllness = true;
          break;
        default:
          break;
        }
      }
      if ((Type == PrescriptionType.Insured || Type == PrescriptionType.InsuredElectronic) && WorkAccident && AccidentPlace.IsNullOrEmpty() && !Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueAccidentPlace.IsNullOrEmpty()) {
        AccidentPlace = Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueAccidentPlace;
      }
      if ((Type == PrescriptionType.Insured || Type == PrescriptionType.InsuredElectronic) && AccidentDate.IsNullOrEmpty() && !Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueAccidentDate.IsNullOrEmpty()) {
        AccidentDate = Singletons.ViewModels.MainWindow.PrescriptionModel.PresetValueAccidentDate;
      }
    }
    /// <summary>
    /// Shallow copy: the clone shares the Items collection and its items with this document. That
    /// collection's CollectionChanged handler still targets this original, so changes to the shared
    /// collection run this document's Items_CollectionChanged, not the clone's.
    /// </summary>
    public PrescriptionDocument Clone() {
      return (PrescriptionDocument)this.MemberwiseClone();
    }
  }
}
