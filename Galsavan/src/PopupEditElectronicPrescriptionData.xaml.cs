/*
 * Edits a prescription's patient data and electronic doctor stamp in a popup whose view model
 * holds its own Patient and ElectronicDoctorStamp instances, so the shared ones are untouched
 * until save. Edit builds the popup from the main window's patient and prescription models and,
 * when multiple BSNRs are enabled, from the given HBA and SMC-B card lists and the prescription
 * popup's current selections. Picking a card in either combo box moves that card's non-empty
 * fields into the stamp, and PopupEditPrescriptionData_Validate checks one field per key. OnSave
 * stores the card data first and then writes the popup's objects back into the shared view models
 * before closing. OnGetState yields the patient's edited values in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ZalvoVel.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
	public partial class PopupEditElectronicPrescriptionData
	{
		/// <summary>
		/// Assigned before InitializeComponent, so anything set up during initialization that reads
		/// ViewModel already finds it; the private setter keeps the same instance for the popup's
		/// whole lifetime.
		/// </summary>
		public PopupEditElectronicPrescriptionDataViewModel ViewModel { get; private set; }

		public PopupEditElectronicPrescriptionData()
		{
			ViewModel = new PopupEditElectronicPrescriptionDataViewModel(this);

			this.InitializeComponent();
		}

		/// <summary>
		/// Factory that returns a filled popup without showing it. New Patient and
		/// ElectronicDoctorStamp objects are built from the shared ones, so edits stay on the
		/// popup's instances until OnSave assigns them back. Null card lists become empty
		/// collections. With validateImmediately set, SaveCommand runs before the popup is
		/// returned.
		/// </summary>
		public static PopupEditElectronicPrescriptionData Edit(PrescriptionType prescriptionType, ObservableCollection<Models.Ti.TIHbaCard> hbaCards, ObservableCollection<Models.Ti.TISmcBCard> smcBCards, bool validateImmediately = false)
		{
			var popupEditElectronicPrescriptionData = new PopupEditElectronicPrescriptionData();
			popupEditElectronicPrescriptionData.ViewModel.Type = prescriptionType;
			// With no current patient an empty Patient is used; otherwise Iknr and InsuranceID are
			// taken from the prescription model's patient and set over whatever the constructor
			// produced.
			popupEditElectronicPrescriptionData.ViewModel.Patient = Singletons.ViewModels.MainWindow.PatientModel.Patient != null ? new Patient(Singletons.ViewModels.MainWindow.PatientModel.Patient)
																											 { Iknr = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Iknr, InsuranceID = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.InsuranceID } : new Patient();
			if (prescriptionType == PrescriptionType.InsuredElectronic)
			{
				// A stamp is set up only for InsuredElectronic; a null shared stamp gives a blank
				// one rather than null.
				popupEditElectronicPrescriptionData.ViewModel.ElectronicDoctorStamp = Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp == null ? new ElectronicDoctorStamp() : new ElectronicDoctorStamp(Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp);
				if (Config.App.UseMultipleBSNRs)
				{
					// Card lists are wrapped in new collections so adding or removing entries here
					// leaves the caller's collections as they were.
					popupEditElectronicPrescriptionData.ViewModel.HbaCards = hbaCards == null ? new ObservableCollection<Models.Ti.TIHbaCard>() : new ObservableCollection<Models.Ti.TIHbaCard>(hbaCards);
					popupEditElectronicPrescriptionData.ViewModel.SmcBCards = smcBCards == null ? new ObservableCollection<Models.Ti.TISmcBCard>() : new ObservableCollection<Models.Ti.TISmcBCard>(smcBCards);
					// Preselects the cards last stored by OnSave on the prescription popup, so
					// reopening shows the previous choice.
					popupEditElectronicPrescriptionData.ViewModel.SelectedHbaCard = Singletons.ViewModels.PopupPrescription.SelectedHbaCard;
					popupEditElectronicPrescriptionData.ViewModel.SelectedSmcBCard = Singletons.ViewModels.PopupPrescription.SelectedSmcBCard;

					Log.Write(LogEntrySeverity.Application, LogEntrySource.Vita, LogEntryType.Information, "PopupEditPrescriptionData  popupEditPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.Url " + popupEditElectronicPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.Url + " popupEditPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.UserName " + popupEditElectronicPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.UserName + "  ");
					// With exactly one SMC-B card and nothing preselected, that card is chosen
					// automatically; with zero or several cards the choice stays empty and the
					// SmcBCard validation rule reports it.
					if (popupEditElectronicPrescriptionData.ViewModel.SmcBCards.Count == 1 && popupEditElectronicPrescriptionData.ViewModel.SelectedSmcBCard == null)
					{
						popupEditElectronicPrescriptionData.ViewModel.SelectedSmcBCard = popupEditElectronicPrescriptionData.ViewModel.SmcBCards[0];
					}
					Log.Write(LogEntrySeverity.Application, LogEntrySource.Vita, LogEntryType.Information, "PopupEditPrescriptionData  popupEditPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.Url " + popupEditElectronicPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.Url + " popupEditPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.UserName " + popupEditElectronicPrescriptionData.ViewModel.SelectedHbaCard?.Parent?.UserName + "  ");

					if (popupEditElectronicPrescriptionData.cmbSmcBCards != null)
						Log.Write(LogEntrySeverity.Application, LogEntrySource.Vita, LogEntryType.Information, "PopupEditPrescriptionData  View.cmbSmcBCards.SelectedValue.ToString() " + popupEditElectronicPrescriptionData.cmbSmcBCards.SelectedValue?.ToString() + " View.cmbSmcBCards.SelectedItem.ToString() " + popupEditElectronicPrescriptionData.cmbSmcBCards.SelectedItem?.ToString() + "  ");
				}
			}
			// Executes SaveCommand on the freshly filled popup, so its save path runs on the
			// prefilled data before the caller gets the popup back.
			if (validateImmediately)
			{
				popupEditElectronicPrescriptionData.SaveCommand.Execute();
			}
			return popupEditElectronicPrescriptionData;
		}

		/// <summary>
		/// Any other date has its year passed through GalsavanConvert.ToFullYear, so a short typed
		/// year is widened; the all-ones date is left as it is and stays recognizable as unset.
		/// </summary>
		private void txtBirthdayYear_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			//Wenn Jahr, Monat und Tag 1 ist, dann ist es ein ungültiger Zeitstempel
			if (ViewModel.Patient.Birthday.Year != 1 || ViewModel.Patient.Birthday.Month != 1 || ViewModel.Patient.Birthday.Day != 1)
				ViewModel.Patient.Birthday.Year = ObnoNix.GalsavanConvert.ToFullYear(ViewModel.Patient.Birthday.Year);
		}

		/// <summary>
		/// Two-digit years count from 2000: 24 becomes 2024 and 99 becomes 2099. Values of 100 or
		/// more are kept, and a null year also stays because the comparison is false. Running this
		/// again after the rewrite changes nothing, since the value is then at least 2000.
		/// </summary>
		private void txtInsuranceEndYear_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			if (ViewModel.Patient.InsuranceEndYear < 100)
				ViewModel.Patient.InsuranceEndYear = ViewModel.Patient.InsuranceEndYear + 2000;
		}

		/// <summary>
		/// Fills the stamp's organization fields from the chosen SMC-B card. Each text field is
		/// replaced only when the card's value is non-empty, so data already in the stamp survives
		/// gaps on the card, while the identifier type is taken from the card unconditionally.
		/// Clearing the selection leaves the stamp unchanged.
		/// </summary>
		private void RadComboBox_SmcBSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ViewModel.SelectedSmcBCard != null)
			{
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifierType = ViewModel.SelectedSmcBCard.IdentifierType;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationName = ViewModel.SelectedSmcBCard.Name.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationName : ViewModel.SelectedSmcBCard.Name;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier = ViewModel.SelectedSmcBCard.Identifier.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier : ViewModel.SelectedSmcBCard.Identifier;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationStreet = ViewModel.SelectedSmcBCard.Street.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationStreet : ViewModel.SelectedSmcBCard.Street;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationHouseNumber = ViewModel.SelectedSmcBCard.HouseNumber.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationHouseNumber : ViewModel.SelectedSmcBCard.HouseNumber;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationAddressSuffix = ViewModel.SelectedSmcBCard.AddressSuffix.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationAddressSuffix : ViewModel.SelectedSmcBCard.AddressSuffix;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationLandCode = ViewModel.SelectedSmcBCard.LandCode.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationLandCode : ViewModel.SelectedSmcBCard.LandCode;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationZipCode = ViewModel.SelectedSmcBCard.ZipCode.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationZipCode : ViewModel.SelectedSmcBCard.ZipCode;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationCity = ViewModel.SelectedSmcBCard.City.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationCity : ViewModel.SelectedSmcBCard.City;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationPhone = ViewModel.SelectedSmcBCard.Phone.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationPhone : ViewModel.SelectedSmcBCard.Phone;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationFax = ViewModel.SelectedSmcBCard.Fax.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationFax : ViewModel.SelectedSmcBCard.Fax;
				ViewModel.ElectronicDoctorStamp.ElectronicOrganizationEmail = ViewModel.SelectedSmcBCard.Email.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicOrganizationEmail : ViewModel.SelectedSmcBCard.Email;
			}
		}

		/// <summary>
		/// Same pattern for the HBA card: title and identifier type are taken from the card as they
		/// are, even when empty, while the other name and identifier fields are replaced only by
		/// non-empty card values.
		/// </summary>
		private void RadComboBox_HbaSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ViewModel.SelectedHbaCard != null)
			{
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingTitle = ViewModel.SelectedHbaCard.Title;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingNameSuffix = ViewModel.SelectedHbaCard.NameSuffix.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingNameSuffix : ViewModel.SelectedHbaCard.NameSuffix;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingNamePrefixWord = ViewModel.SelectedHbaCard.NamePrefixWord.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingNamePrefixWord : ViewModel.SelectedHbaCard.NamePrefixWord;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingFirstName = ViewModel.SelectedHbaCard.FirstName.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingFirstName : ViewModel.SelectedHbaCard.FirstName;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingLastName = ViewModel.SelectedHbaCard.LastName.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingLastName : ViewModel.SelectedHbaCard.LastName;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingQualificationJobTitle = ViewModel.SelectedHbaCard.QualificationJobTitle.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingQualificationJobTitle : ViewModel.SelectedHbaCard.QualificationJobTitle;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifierType = ViewModel.SelectedHbaCard.IdentifierType;
				ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier = ViewModel.SelectedHbaCard.Identifier.IsNullOrEmpty() ? ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier : ViewModel.SelectedHbaCard.Identifier;
			}
		}

		/// <summary>
		/// Sets e.ErrorMessage for the field named by e.Key and leaves it untouched when the field
		/// is valid. Within a case the checks run in order and only the first failing rule sets a
		/// message. An unknown key throws ArgumentException, so every key raised for this popup
		/// needs a case here.
		/// </summary>
		private void PopupEditPrescriptionData_Validate(object sender, ValidationEventArgs e)
		{
			switch (e.Key)
			{
				case "FirstName":
					if (!DataValidation.Mandatory(ViewModel.Patient.FirstName))
						e.ErrorMessage = "Vorname ist ein Pflichtfeld";
					break;
				case "LastName":
					if (!DataValidation.Mandatory(ViewModel.Patient.LastName))
						e.ErrorMessage = "Nachname ist ein Pflichtfeld";
					break;
				// The future-date check runs only when AsDate yields a value, so an empty birthday
				// gets only the mandatory message.
				case "Birthday":
					if (!DataValidation.Mandatory(ViewModel.Patient.Birthday.AsDate()))
						e.ErrorMessage = "Geburtsdatum ist ein Pflichtfeld";
					else if (ViewModel.Patient.Birthday.AsDate().HasValue && !DataValidation.DateIsPast(ViewModel.Patient.Birthday.AsDate()))
						e.ErrorMessage = "Datum darf nicht in der Zukunft liegen";
					break;
				// The City key checks the patient's zip code: first presence, then format.
				case "City":
					if (!DataValidation.Mandatory(ViewModel.Patient.ZipCode))
						e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
					else if (!DataValidation.ZipCode(ViewModel.Patient.ZipCode))
						e.ErrorMessage = "Postleitzahl ist ungültig";
					break;
				case "IdentifierType":
					if (!DataValidation.IdentifierType(ViewModel.Patient.IdentifierType))
						e.ErrorMessage = "Versicherungskartentyp ist ein Pflichtfeld";
					break;
				// Checks go from length through first character and digits to the check digit, so
				// the message names the earliest rule that is broken.
				case "InsuranceID":
					if (!DataValidation.InsuranceIDLength(ViewModel.Patient.InsuranceID))
						e.ErrorMessage = "Versichertennummer muss 10 Zeichen lang sein";
					else if (!DataValidation.InsuranceIDFirstCharacter(ViewModel.Patient.InsuranceID))
						e.ErrorMessage = "Das erste Zeichen muss ein Buchstabe sein";
					else if (!DataValidation.InsuranceIDNumericPart(ViewModel.Patient.InsuranceID.Substring(1, 8)))
						e.ErrorMessage = "Die letzten 9 Zeichen müssen Ziffern sein";
					else if (!DataValidation.InsuranceIDCheckDigit(ViewModel.Patient.InsuranceID))
						e.ErrorMessage = "Die Prüfziffer ist ungültig";
					break;
				// The insurance end counts as the last day of its month. For month 4, the first of
				// April plus one month is the first of May, and minus one day is 30 April, which
				// must lie in the future. The date is built only when both year and month have
				// values.
				case "InsuranceEnd":
					if (!DataValidation.DateHasYearMonth(ViewModel.Patient.InsuranceEndYear, ViewModel.Patient.InsuranceEndMonth))
						e.ErrorMessage = "Eingabe von Monat und Jahr erforderlich";
					else if (ViewModel.Patient.InsuranceEndYear.HasValue && ViewModel.Patient.InsuranceEndMonth.HasValue && !DataValidation.DateIsFuture(new DateTime(ViewModel.Patient.InsuranceEndYear.Value, ViewModel.Patient.InsuranceEndMonth.Value, 1).AddMonths(1).SubtractDays(1)))
						e.ErrorMessage = "Datum muss in der Zukunft liegen";
					break;
				// The WOP value is checked under the Iknr key, and only after the IKNR itself has
				// passed both of its checks.
				case "Iknr":
					if (!DataValidation.Mandatory(ViewModel.Patient.Iknr))
						e.ErrorMessage = "IKNR ist ein Pflichtfeld";
					else if (!DataValidation.Iknr(ViewModel.Patient.Iknr))
						e.ErrorMessage = "IKNR ist ungültig";
					else if (!DataValidation.Wop(ViewModel.Patient.Wop))
						e.ErrorMessage = "WOP ist ungültig";
					break;
				case "InsuranceType":
					if (!DataValidation.InsuranceType(ViewModel.Patient.InsuranceType))
						e.ErrorMessage = "Versichertenart ist ein Pflichtfeld";
					break;
				case "InsuranceName":
					if (!DataValidation.Mandatory(ViewModel.Patient.InsuranceCompanyName))
						e.ErrorMessage = "Krankenkasse ist ein Pflichtfeld";
					break;
				case "InsuranceProvider":
					if (!DataValidation.InsuranceProvider(ViewModel.Patient.InsuranceProvider))
						e.ErrorMessage = "Versicherungsart ist ein Pflichtfeld";
					break;
				case "ElectronicOrganizationName":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationName))
						e.ErrorMessage = "Betriebsstätte Name ist ein Pflichtfeld";
					break;
				// Enforced only with multiple BSNRs; both the view model's selection and the combo
				// box's SelectedValue must be non-null, so either one missing gives the message.
				case "SmcBCard":
					if (Config.App.UseMultipleBSNRs && (ViewModel.SelectedSmcBCard == null || cmbSmcBCards?.SelectedValue == null))
						e.ErrorMessage = "Wählen Sie eine Betriebsstätte aus.";
					break;
				case "OrganizationIdentifierTyp":
					if (!DataValidation.OrganizationIdentifierTyp(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifierType))
						e.ErrorMessage = "Betriebsstätten-Identifier-Typ ist ein Pflichtfeld";
					break;
				// Presence is required for every identifier type, but the format is checked only
				// for Bsnr and Standortnummer; any other type passes once the value is present.
				case "ElectronicOrganizationBsnr":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier))
						e.ErrorMessage = "BSNR ist ein Pflichtfeld";
					else if (ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifierType == GalsavanData.Ti.Enums.TiOrganizationIdentifierType.Bsnr && !DataValidation.Bsnr(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier))
						e.ErrorMessage = "BSNR ist ungültig";
					else if (ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifierType == GalsavanData.Ti.Enums.TiOrganizationIdentifierType.Standortnummer && !DataValidation.Standortnummer(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier))
						e.ErrorMessage = "Die eingegebene Standortnummer ist ungültig – sie muss aus genau 9 Ziffern bestehen, mit '77' beginnen, nur Zahlen enthalten, an der 7. Stelle eine '0' aufweisen und eine gültige Einrichtungstyp-ID zwischen 00 und 16 am Ende enthalten.";
					break;
				// Empty street and empty house number together give one combined message instead
				// of two separate ones.
				case "ElectronicOrganizationStreet":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationStreet) && !DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationHouseNumber))
						e.ErrorMessage = "Straße und Hausnummer sind Pflichtfelder";
					else if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationStreet))
						e.ErrorMessage = "Straße ist ein Pflichtfeld";
					else if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationHouseNumber))
						e.ErrorMessage = "Hausnummer ist ein Pflichtfeld";
					break;
				// The city is checked under the zip code key, and only after the zip code passes
				// both of its checks.
				case "ElectronicOrganizationZipCode":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationZipCode))
						e.ErrorMessage = "Postleitzahl ist ein Pflichtfeld";
					else if (!DataValidation.ZipCode(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationZipCode))
						e.ErrorMessage = "Postleitzahl ist ungültig";
					else if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationCity))
						e.ErrorMessage = "Ort ist ein Pflichtfeld";
					break;
				case "ElectronicOrganizationPhone":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationPhone))
						e.ErrorMessage = "Telefonnummer ist ein Pflichtfeld";
					else if (!DataValidation.PhoneNumber(ViewModel.ElectronicDoctorStamp.ElectronicOrganizationPhone))
						e.ErrorMessage = "Telefonnummer ist ungültig";
					break;
				case "HbaCard":
					if (Config.App.UseMultipleBSNRs && ViewModel.SelectedHbaCard == null)
						e.ErrorMessage = "Wählen Sie einen Arzt aus.";
					break;
				case "ElectronicPractitionerIssuingFirstName":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingFirstName))
						e.ErrorMessage = "Vorname ist ein Pflichtfeld";
					break;
				case "ElectronicPractitionerIssuingLastName":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingLastName))
						e.ErrorMessage = "Nachname ist ein Pflichtfeld";
					break;
				case "ElectronicPractitionerIssuingQualificationJobTitle":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingQualificationJobTitle))
						e.ErrorMessage = "Berufsbezeichnung ist ein Pflichtfeld";
					break;
				case "PractitionerIssuingIdentifierTyp":
					if (!DataValidation.PractitionerIssuingIdentifierTyp(ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifierType))
						e.ErrorMessage = "Arzt-Identifier-Typ ist ein Pflichtfeld";
					break;
				case "ElectronicPractitionerIssuingIdentifier":
					if (!DataValidation.Mandatory(ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier))
						e.ErrorMessage = "LANR / LZANR ist ein Pflichtfeld";
					else if (!DataValidation.Lanr(ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier))
						e.ErrorMessage = "LANR / LZANR ist ungültig";
					break;
				default:
					throw new System.ArgumentException($"Validation key '{e.Key}' not found.");
			}
		}

		/// <summary>
		/// Moves focus to the first empty one of first name, last name and birth year (at most one
		/// control gets it), then calls Wellform on the patient whether or not focus moved.
		/// </summary>
		protected override void OnValidate()
		{
			if (string.IsNullOrEmpty(txtFirstName.Text)) txtFirstName.Focus();
			else if (string.IsNullOrEmpty(txtLastName.Text)) txtLastName.Focus();
			else if (!NumYear.Value.HasValue) NumYear.Focus();
			ViewModel.Patient.Wellform();
		}

		/// <summary>
		/// With multiple BSNRs the SMC-B data is saved before the HBA data. A non-empty returned
		/// string is an error message: it is shown and the method returns before any shared state
		/// changes and before Close, so the popup stays as it is.
		/// </summary>
		protected override void OnSave()
		{

			if (Config.App.UseMultipleBSNRs)
			{
				string result = ViewModel.SaveSmcBCardData();
				if (!result.IsNullOrEmpty())
				{
					Dialog.Error(result);
					return;
				}

				result = ViewModel.SaveHbaCardData();

				if (!result.IsNullOrEmpty())
				{
					Dialog.Error(result);
					return;
				}
			}

			// The main window's patient is replaced by a new Patient built from the edited one,
			// with InsuranceCompanyName assigned explicitly on top.
			Singletons.ViewModels.MainWindow.PatientModel.Patient = new Patient(ViewModel.Patient) { InsuranceCompanyName = ViewModel.Patient.InsuranceCompanyName };

			// Afterwards the prescription patient's Lanr equals the stamp's practitioner
			// identifier; the Bsnr step below does the same with the organization identifier.
			if (Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Lanr.IsNullOrEmpty() || Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Lanr != ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier)
				Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Lanr = ViewModel.ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier;

			if (Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Bsnr.IsNullOrEmpty() || Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Bsnr != ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier)
				Singletons.ViewModels.MainWindow.PrescriptionModel.Patient.Bsnr = ViewModel.ElectronicDoctorStamp.ElectronicOrganizationIdentifier;

			// The stored stamp is a new object built from the edited one and marked IsRewritten.
			Singletons.ViewModels.MainWindow.PrescriptionModel.ElectronicDoctorStamp = new ElectronicDoctorStamp(ViewModel.ElectronicDoctorStamp) { IsRewritten = true };
			if (Config.App.UseMultipleBSNRs)
			{
				// The TI entry is switched to the chosen SMC-B card's client URL, user name and
				// password, and this happens before GetConnectorState is called below.
				Ti.TIEntryModel = new Models.Ti.TIEntryModel() { Url = ViewModel.SelectedSmcBCard.TiClientUrl, UserName = ViewModel.SelectedSmcBCard.TiClientUserName, Password = ViewModel.SelectedSmcBCard.TiClientPassword };
				Singletons.ViewModels.PopupPrescription.SelectedHbaCard = ViewModel.SelectedHbaCard;
				Singletons.ViewModels.PopupPrescription.SelectedSmcBCard = ViewModel.SelectedSmcBCard;

				// The prescription popup's status display is rebuilt from the chosen cards: expiry
				// dates, holder names, connector state and PIN states. A missing PinStatus gives a
				// null status, which compares unequal to Verifiable, so the verifiable flag is
				// false.
				Singletons.ViewModels.PopupPrescription.CurrentHbaCard = ViewModel.SelectedHbaCard.CardInfo;
				Singletons.ViewModels.PopupPrescription.CurrentSmcBCard = ViewModel.SelectedSmcBCard.CardInfo;
				Singletons.ViewModels.PopupPrescription.HbaValidUntil = Singletons.ViewModels.PopupPrescription.ConvertToOutputdate(Singletons.ViewModels.PopupPrescription.CurrentHbaCard.CertificateExpirationDate);
				Singletons.ViewModels.PopupPrescription.HbaCardHolder = ViewModel.SelectedHbaCard.FirstName + " " + ViewModel.SelectedHbaCard.LastName;
				Singletons.ViewModels.PopupPrescription.SmcBValidUntil = Singletons.ViewModels.PopupPrescription.ConvertToOutputdate(Singletons.ViewModels.PopupPrescription.CurrentSmcBCard.CertificateExpirationDate);
				Singletons.ViewModels.PopupPrescription.SmcBCardHolder = ViewModel.SelectedSmcBCard.Name;
				Singletons.ViewModels.PopupPrescription.TiStatus = Ti.GetConnectorState();
				Singletons.ViewModels.PopupPrescription.HbaPinStatus = Singletons.ViewModels.PopupPrescription.CurrentHbaCard.PinStatus?.Status;
				Singletons.ViewModels.PopupPrescription.IsHbaPinStateVerifiable = Singletons.ViewModels.PopupPrescription.HbaPinStatus == GalsavanData.Ti.Enums.TiPinStatus.Verifiable;
				Singletons.ViewModels.PopupPrescription.SmcBPinStatus = Singletons.ViewModels.PopupPrescription.CurrentSmcBCard.PinStatus?.Status;
				Singletons.ViewModels.PopupPrescription.IsSmcBPinStateVerifiable = Singletons.ViewModels.PopupPrescription.SmcBPinStatus == GalsavanData.Ti.Enums.TiPinStatus.Verifiable;
			}

			// Reached only when both card saves return no message, or when multiple BSNRs are off.
			Close();
		}

		/// <summary>
		/// Yields the patient's editable values one at a time in a fixed order, with the birthday
		/// split into year, month and day. The doctor stamp and the card selections are not part of
		/// this sequence.
		/// </summary>
		protected override IEnumerable OnGetState()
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
