/*
 * Edits the patient and insurance data for a prescription that is not electronic, in a popup built
 * on EditPopupBase. The static Edit factory gives the view model the prescription type and a copy
 * of the main window's patient, and can run SaveCommand at once. The year handlers expand
 * two-digit years, and the Validate handler maps each validation key to an error message.
 * OnValidate focuses the first empty name or year field and tidies the patient. OnSave copies the
 * patient back to the main window and closes, and OnGetState lists the patient values that make up
 * the popup's state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Telerik.Windows.Controls;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupEditNonElectronicPrescriptionData.xaml
    /// </summary>
    public partial class PopupEditNonElectronicPrescriptionData : EditPopupBase
    {
        /// <summary>
        /// The ViewModel
        /// </summary>
        public PopupEditNonElectronicPrescriptionDataViewModel ViewModel { get; private set; }

        public PopupEditNonElectronicPrescriptionData()
        {
            // The view model is built before InitializeComponent, so it already exists while the
            // XAML-defined controls are created.
            ViewModel = new PopupEditNonElectronicPrescriptionDataViewModel(this);

            InitializeComponent();
        }

        public static PopupEditNonElectronicPrescriptionData Edit(PrescriptionType prescriptionType, bool validateImmediately = false)
        {
            // The nested initializer sets Type on the view model that the constructor just
            // created; it does not replace the view model.
            var result = new PopupEditNonElectronicPrescriptionData { ViewModel = { Type = prescriptionType } };

            // When the main window has a patient, the copy takes Iknr and InsuranceID from the
            // prescription model's patient and not from the patient model's; otherwise the popup
            // starts from an empty Patient.
            result.ViewModel.Patient = Singletons.ViewModels.MainWindow.PatientModel.Patient != null
                ? new Patient(Singletons.ViewModels.MainWindow.PatientModel.Patient) { Iknr = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Iknr, InsuranceID = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.InsuranceID }
                : new Patient();
            // With validateImmediately set, SaveCommand is executed once on the new popup before
            // it is returned to the caller.
            if (validateImmediately)
            {
                result.SaveCommand.Execute();
            }

            return result;
        }
        /// <summary>
        /// Change the year for birthday (2-digit input)
        /// </summary>
        private void txtBirthdayYear_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            // A birthday of year 1, month 1, day 1 counts as an unset date and is left alone, so
            // ToFullYear is applied only to dates that were entered.
            if (ViewModel.Patient.Birthday.Year == 1 && ViewModel.Patient.Birthday.Month == 1 && ViewModel.Patient.Birthday.Day == 1)
            {
                // Don't change year of empty date
                return;
            }

            ViewModel.Patient.Birthday.Year = ObnoNix.GalsavanConvert.ToFullYear(ViewModel.Patient.Birthday.Year);
        }

        /// <summary>
        /// Change the year for insurance end (2-digit input)
        /// </summary>
        private void txtInsuranceEndYear_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            // Two-digit years are read as 2000s: 27 becomes 2027 and 0 becomes 2000. A null year
            // compares as false and stays null, and years from 100 up are kept.
            if (ViewModel.Patient.InsuranceEndYear < 100)
            {
                ViewModel.Patient.InsuranceEndYear = ViewModel.Patient.InsuranceEndYear + 2000;
            }
        }

        private void PopupEditPrescriptionData_Validate(object sender, ValidationEventArgs e)
        {
            // Each key stands for one field and sets ErrorMessage from the first rule that fails.
            // A key missing from this switch throws an ArgumentException, so every key the form
            // raises must have a case here.
            switch (e.Key)
            {
                case "FirstName":
                    if (!DataValidation.Mandatory(ViewModel.Patient.FirstName))
                    {
                        e.ErrorMessage = "Vorname ist ein Pflichtfeld";
                    }
                    break;
                case "LastName":
                    if (!DataValidation.Mandatory(ViewModel.Patient.LastName))
                    {
                        e.ErrorMessage = "Nachname ist ein Pflichtfeld";
                    }
                    break;
                // The birthday must be present and, once AsDate turns it into a DateTime, must not
                // lie in the future.
                case "Birthday":
                    if (!DataValidation.Mandatory(ViewModel.Patient.Birthday.AsDate()))
                    {
                        e.ErrorMessage = "Geburtsdatum ist ein Pflichtfeld";
                    }
                    else if (ViewModel.Patient.Birthday.AsDate() is DateTime date && !DataValidation.DateIsPast(date))
                    {
                        e.ErrorMessage = "Datum darf nicht in der Zukunft liegen";
                    }
                    break;
                // The City key checks the postcode, first that it is present and then that it is
                // valid.
                case "City":
                    if (!DataValidation.Mandatory(ViewModel.Patient.ZipCode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.ZipCode(ViewModel.Patient.ZipCode))
                    {
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                    }
                    break;
                case "IdentifierType":
                    if (!DataValidation.IdentifierType(ViewModel.Patient.IdentifierType))
                    {
                        e.ErrorMessage = "Versicherungskartentyp ist ein Pflichtfeld";
                    }
                    break;
                // The checks run in order and stop at the first failure, so only one message
                // shows. The length check comes before Substring(1, 8), which reads the eight
                // characters after the first and throws on a string of fewer than nine characters.
                case "InsuranceID":
                    if (!DataValidation.InsuranceIDLength(ViewModel.Patient.InsuranceID))
                    {
                        e.ErrorMessage = "Versichertennummer muss 10 Zeichen lang sein";
                        break;
                    }

                    if (!DataValidation.InsuranceIDFirstCharacter(ViewModel.Patient.InsuranceID))
                    {
                        e.ErrorMessage = "Das erste Zeichen muss ein Buchstabe sein";
                        break;
                    }

                    if (!DataValidation.InsuranceIDNumericPart(ViewModel.Patient.InsuranceID.Substring(1, 8)))
                    {
                        e.ErrorMessage = "Die letzten 9 Zeichen müssen Ziffern sein";
                        break;
                    }

                    if (!DataValidation.InsuranceIDCheckDigit(ViewModel.Patient.InsuranceID))
                    {
                        e.ErrorMessage = "Die Prüfziffer ist ungültig";
                        break;
                    }
                    break;
                case "InsuranceEnd":
                    // Year and month must both be present. The end date is then built from the
                    // first day of the following month, for example 2027 and 2 give 1 March 2027,
                    // which goes through SubtractDays(1) and must lie in the future.
                    if (!DataValidation.DateHasYearMonth(ViewModel.Patient.InsuranceEndYear, ViewModel.Patient.InsuranceEndMonth))
                    {
                        e.ErrorMessage = "Eingabe von Monat und Jahr erforderlich";
                    }
                    else if (ViewModel.Patient.InsuranceEndYear.HasValue && ViewModel.Patient.InsuranceEndMonth.HasValue && !DataValidation.DateIsFuture(new DateTime(ViewModel.Patient.InsuranceEndYear.Value, ViewModel.Patient.InsuranceEndMonth.Value, 1).AddMonths(1).SubtractDays(1)))
                    {
                        e.ErrorMessage = "Datum muss in der Zukunft liegen";
                    }
                    break;
                // The Iknr key also checks Wop, so an invalid WOP is reported on the IKNR field,
                // and only after IKNR itself passes.
                case "Iknr":
                    if (!DataValidation.Mandatory(ViewModel.Patient.Iknr))
                    {
                        e.ErrorMessage = "IKNR ist ein Pflichtfeld";
                    }
                    else if (!DataValidation.Iknr(ViewModel.Patient.Iknr))
                    {
                        e.ErrorMessage = "IKNR ist ungültig";
                    }
                    else if (!DataValidation.Wop(ViewModel.Patient.Wop))
                    {
                        e.ErrorMessage = "WOP ist ungültig";
                    }
                    break;
                case "InsuranceType":
                    if (!DataValidation.InsuranceType(ViewModel.Patient.InsuranceType))
                    {
                        e.ErrorMessage = "Versichertenart ist ein Pflichtfeld";
                    }
                    break;
                case "InsuranceName":
                    if (!DataValidation.Mandatory(ViewModel.Patient.InsuranceCompanyName))
                    {
                        e.ErrorMessage = "Krankenkasse ist ein Pflichtfeld";
                    }
                    break;
                case "InsuranceProvider":
                    if (!DataValidation.InsuranceProvider(ViewModel.Patient.InsuranceProvider))
                    {
                        e.ErrorMessage = "Versicherungsart ist ein Pflichtfeld";
                    }
                    break;
                default:
                    throw new ArgumentException("Validation key '" + e.Key + "' not found.");
            }
        }

        protected override void OnValidate()
        {
            // Focus goes to the first of first name, last name and year that is empty; other
            // missing fields get no focus here.
            if (String.IsNullOrEmpty(txtFirstName.Text))
            {
                txtFirstName.Focus();
            }
            else if (String.IsNullOrEmpty(txtLastName.Text))
            {
                txtLastName.Focus();
            }
            else if (!NumYear.Value.HasValue)
            {
                NumYear.Focus();
            }

            // Wellform runs whether or not a field was found empty.
            ViewModel.Patient.Wellform();
        }

        protected override void OnSave()
        {
            // The main window receives a new Patient built from the edited one, with
            // InsuranceCompanyName assigned explicitly on the copy.
            Singletons.ViewModels.MainWindow.PatientModel.Patient = new Patient(ViewModel.Patient) { InsuranceCompanyName = ViewModel.Patient.InsuranceCompanyName };

            Close();
        }

        /// <summary>
        /// The values come in a fixed order. InsuranceCompanyName and IdentifierType are not
        /// listed, and the birthday appears only as its year, month and day.
        /// </summary>
        protected override System.Collections.IEnumerable OnGetState()
        {
            yield return ViewModel.Patient.FirstName;
            yield return ViewModel.Patient.LastName;
            yield return ViewModel.Patient.Birthday.Year;
            yield return ViewModel.Patient.Birthday.Month;
            yield return ViewModel.Patient.Birthday.Day;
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
        }
    }
}
