/*
 * Implements a popup for editing a patient. The Edit factory builds the popup and gives its view
 * model the patient. Two value-changed handlers expand short year entries. A keyed validation
 * handler checks one field group per call and sets its error message. OnValidate moves focus and
 * writes the allergy list into the patient. OnSave may clear the prescription pool when name or
 * birthday changed, then puts a new patient object into the main window model. OnGetState yields
 * the edited fields as a flat sequence.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ZalvoVel.Extensions;

namespace Galsavan
{
  // src\shared_modules\data4doc\views\popups\PopupPatient.xaml.cs
  /// <summary>
  /// Interaction logic for PopupPatient.xaml
  /// </summary>
  public partial class PopupPatient : EditPopupBase
  {
    public PopupPatientViewModel ViewModel { get; private set; }

    /// <summary>
    /// The view model is created before InitializeComponent, so it already exists when the XAML
    /// loads. The constructor is private, so instances come only from the factory methods.
    /// </summary>
    private PopupPatient()
    {
      this.ViewModel = new PopupPatientViewModel(this);
      
      this.InitializeComponent();
    }

    #region Factory methods
    /// <summary>
    /// Returns the popup with the given patient assigned to its view model; it does not show the
    /// popup.
    /// </summary>
    public static PopupPatient Edit(Patient patient)
    {
      var result = new PopupPatient();
      result.ViewModel.Patient = patient;
      return result;
    }
    #endregion

    #region Event handler
    private void txtBirthdayYear_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
    {
      // GetValueOrDefault turns a missing part into 0, and 0 differs from 1, so conversion is
      // skipped only when all three parts are exactly 1. Example: year 85, month 3, day 12 meets
      // the condition, so 85 is passed to ToFullYear.
      if (ViewModel.Patient.Birthday.Year.GetValueOrDefault() != 1 || 
          ViewModel.Patient.Birthday.Month.GetValueOrDefault() != 1 || 
          ViewModel.Patient.Birthday.Day.GetValueOrDefault() != 1)
      {
        ViewModel.Patient.Birthday.Year = ObnoNix.GalsavanConvert.ToFullYear(ViewModel.Patient.Birthday.Year);
      }
    }

    private void txtInsuranceEndYear_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
    {
      // A two-digit year is read as 20xx, so 26 becomes 2026. A null year fails the comparison and
      // stays null.
      if (ViewModel.Patient.InsuranceEndYear < 100)
      {
        ViewModel.Patient.InsuranceEndYear = ViewModel.Patient.InsuranceEndYear + 2000;
      }
    }
    #endregion

    #region Overrides
    /// <summary>
    /// Each call handles one key and sets ErrorMessage only when its check fails. An unknown key
    /// throws, so every validated binding needs a case here.
    /// </summary>
    private void PopupPatient_Validate(object sender, ValidationEventArgs e)
    {
      switch (e.Key)
      {
        case nameof(ViewModel.Patient.FirstName):
        {
          if (!DataValidation.Mandatory(ViewModel.Patient.FirstName))
            e.ErrorMessage = "Vorname ist ein Pflichtfeld";
          break;
        }

        case nameof(ViewModel.Patient.LastName):
        {
          if (!DataValidation.Mandatory(ViewModel.Patient.LastName))
            e.ErrorMessage = "Nachname ist ein Pflichtfeld";
          break;
        }

        case nameof(ViewModel.Patient.Birthday):
        {
          if (!DataValidation.Mandatory(ViewModel.Patient.Birthday.AsDate()))
            e.ErrorMessage = "Geburtsdatum ist ein Pflichtfeld";
          else if (ViewModel.Patient.Birthday.AsDate().HasValue && !DataValidation.DateIsPast(ViewModel.Patient.Birthday.AsDate().Value))
            e.ErrorMessage = "Datum darf nicht in der Zukunft liegen";
          break;
        }

        // The City key checks the zip code, so an invalid postcode is reported on the city field.
        case nameof(ViewModel.Patient.City):
        {
          if (!DataValidation.ZipCode(ViewModel.Patient.ZipCode))
            e.ErrorMessage = "Postleitzahl ist ungültig";
          break;
        }

        case nameof(ViewModel.Patient.InsuranceID):
        {
          if (!DataValidation.InsuranceID(ViewModel.Patient.InsuranceID))
            e.ErrorMessage = "Versichertennummer ist ungültig";
          break;
        }

        // A literal key, because the check spans the year and month properties. The date tested is
        // the last day of the month: year 2030 and month 3 give 2030-03-01, plus one month is
        // 2030-04-01, minus one day is 2030-03-31.
        case "InsuranceEnd":
        {
          if (!DataValidation.DateHasYearMonth(ViewModel.Patient.InsuranceEndYear, ViewModel.Patient.InsuranceEndMonth))
            e.ErrorMessage = "Eingabe von Monat und Jahr erforderlich";
          else if (ViewModel.Patient.InsuranceEndYear.HasValue && ViewModel.Patient.InsuranceEndMonth.HasValue && 
                   !DataValidation.DateIsFuture(new DateTime(ViewModel.Patient.InsuranceEndYear.Value, ViewModel.Patient.InsuranceEndMonth.Value, 1).AddMonths(1).SubtractDays(1)))
            e.ErrorMessage = "Datum muss in der Zukunft liegen";
          break;
        }

        case nameof(ViewModel.Patient.Iknr):
        {
          // WOP is checked only after IKNR passes, so at most one message is shown.
          if (!DataValidation.Iknr(ViewModel.Patient.Iknr))
            e.ErrorMessage = "IKNR ist ungültig";
          else if (!DataValidation.Wop(ViewModel.Patient.Wop))
            e.ErrorMessage = "WOP ist ungültig";
          break;
        }

        default:
          throw new ArgumentException($"Validation key '{e.Key}' not found.");
      }
    }

    protected override void OnValidate()
    {
      if (string.IsNullOrEmpty(txtFirstName.Text))
        txtFirstName.Focus();
      else if (string.IsNullOrEmpty(txtLastName.Text))
        txtLastName.Focus();
      else if (!NumYear.Value.HasValue)
        NumYear.Focus();

      this.btnSave.Focus();

      // The allergy entries are copied from the view model's list into the patient before Wellform
      // runs. OnGetState therefore sees the edited allergies only after this step.
      ViewModel.Patient.Allergies = ViewModel.PatientAllergies.GetValues();
      ViewModel.Patient.Wellform();
    }

    protected override void OnSave()
    {
      // With no current patient, the null-conditional access yields null, so any non-null edited
      // name counts as a change.
      if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.FirstName != ViewModel.Patient.FirstName ||
        Singletons.ViewModels.MainWindow.PatientModel.Patient?.LastName != ViewModel.Patient.LastName ||
        Singletons.ViewModels.MainWindow.PatientModel.Patient?.Birthday != ViewModel.Patient.Birthday)
      {
        if (Singletons.ViewModels.MainWindow.PrescriptionModel.HasDocuments || Singletons.ViewModels.MainWindow.PrescriptionModel.HasMedPlanItems)
        {
          // The pool and medication plan are cleared only on confirmation; otherwise they are
          // kept.
          if (Dialog.Confirmation("Patient", "Soll der Rezeptpool / Medikationsplan gelöscht werden?", "Löschen", "Behalten", true))
          {
            Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear();
            Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear();
            Singletons.ViewModels.ContentProductDetails.Refresh();
          }
        }
      }

      // The assignment comes after the comparison above, so that check still sees the previous
      // patient.
      Singletons.ViewModels.MainWindow.PatientModel.Patient = new Patient(ViewModel.Patient);

      this.Close();
    }

    /// <summary>
    /// The fixed fields come first, then every ICD code and every allergy. The length of the
    /// sequence therefore varies with those two lists.
    /// </summary>
    protected override IEnumerable OnGetState()
    {
      yield return ViewModel.Patient.Identifier;
      yield return ViewModel.Patient.FirstName;
      yield return ViewModel.Patient.LastName;
      yield return ViewModel.Patient.Birthday.Year;
      yield return ViewModel.Patient.Birthday.Month;
      yield return ViewModel.Patient.Birthday.Day;
      yield return ViewModel.Patient.Gender;
      yield return ViewModel.Patient.Street;
      yield return ViewModel.Patient.AddressSuffix;
      yield return ViewModel.Patient.CountryCode;
      yield return ViewModel.Patient.ZipCode;
      yield return ViewModel.Patient.City;
      yield return ViewModel.Patient.Title;
      yield return ViewModel.Patient.PrefixWord;
      yield return ViewModel.Patient.NameSuffix;
      yield return ViewModel.Patient.InsuranceID;
      yield return ViewModel.Patient.InsuranceEndYear;
      yield return ViewModel.Patient.InsuranceEndMonth;
      yield return ViewModel.Patient.PatientPayment;
      yield return ViewModel.Patient.Iknr;
      yield return ViewModel.Patient.Wop;
      yield return ViewModel.Patient.InsuranceProvider;
      yield return ViewModel.Patient.InsuranceType;
      yield return ViewModel.Patient.Bpg;
      yield return ViewModel.Patient.Dmp;
      yield return ViewModel.Patient.Asv;
      yield return ViewModel.Patient.Weight;
      yield return ViewModel.Patient.Height;
      yield return ViewModel.Patient.Creatinine;
      yield return ViewModel.Patient.BreastFeeding;
      yield return ViewModel.Patient.Pregnant;
      yield return ViewModel.Patient.CustomText;

      foreach (string icdCode in ViewModel.Patient.IcdCodes)
        yield return icdCode;

      foreach (string allergy in ViewModel.Patient.Allergies)
        yield return allergy;
    }
    #endregion
  }
}
