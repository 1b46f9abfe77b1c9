/*
 * Backs the popup for editing electronic prescription data, exposing HBA and SMC-B card lists and
 * selections, the patient, the prescription type and an electronic doctor stamp as
 * change-notifying properties. The refresh command builds TI entries from user-management
 * dictionary values, collects HBA cards per entry, and publishes the result here and on the
 * prescription popup's view model. Each save method copies stamp fields onto the selected card,
 * then passes the card's parent entry and ERP object to Ti, so a card must be selected and a stamp
 * assigned first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalvoVel.UI;
using ObnoNix.Models;
using ZalvoVel.Extensions;
using ValbeRia;
using ValbeRia.Logging;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using Galsavan.Models.Ti;
using System.Windows.Controls;

namespace Galsavan
{
	public class PopupEditElectronicPrescriptionDataViewModel : ViewModelBase
	{
		private ObservableCollection<TIHbaCard> _HbaCards;
		private ObservableCollection<TISmcBCard> _SmcBCards;
		private TIHbaCard _SelectedHbaCard;
		private TISmcBCard _SelectedSmcBCard;
		private PrescriptionType _Type;
		private Patient _Patient;
		private ElectronicDoctorStamp _ElectronicDoctorStamp;
		private IEnumerable<PatientAsv> _FilteredAsvList;

		public Command RefreshHbaCommand
		{
			get { return RegisterCommand(() => RefreshHbaCommand, () => new Command(RefreshHbaCommand_Execute)); }
		}

		public IEnumerable<PatientAsv> FilteredAsvList
		{
			get { return _FilteredAsvList; }
			set { Set(ref _FilteredAsvList, value, nameof(FilteredAsvList)); }
		}

		public Patient Patient
		{
			get { return _Patient; }
			set { Set(ref _Patient, value, nameof(Patient)); }
		}

		public PrescriptionType Type
		{
			get { return _Type; }
			set { Set(ref _Type, value, nameof(Type)); }
		}

		public ElectronicDoctorStamp ElectronicDoctorStamp
		{
			get { return _ElectronicDoctorStamp; }
			set { Set(ref _ElectronicDoctorStamp, value, nameof(ElectronicDoctorStamp)); }
		}

	
		public ObservableCollection<TIHbaCard> HbaCards
		{
			get { return _HbaCards; }
			set { Set(ref _HbaCards, value, nameof(HbaCards)); }
		}

		public ObservableCollection<TISmcBCard> SmcBCards
		{
			get { return _SmcBCards; }
			set { Set(ref _SmcBCards, value, nameof(SmcBCards)); }
		}

		public TIHbaCard SelectedHbaCard
		{
			get { return _SelectedHbaCard; }
			set { Set(ref _SelectedHbaCard, value, nameof(SelectedHbaCard)); }
		}

		public TISmcBCard SelectedSmcBCard
		{
			get { return _SelectedSmcBCard; }
			set { Set(ref _SelectedSmcBCard, value, nameof(SelectedSmcBCard)); }
		}



		public PopupEditElectronicPrescriptionData View { get; private set; }

		public PopupEditElectronicPrescriptionDataViewModel(PopupEditElectronicPrescriptionData view)
		{
			View = view;

			// Patient starts as a new empty instance, while ElectronicDoctorStamp and both card
			// collections stay null until assigned from outside or by the refresh command.
			Patient = new Patient();
			FilteredAsvList = GetFilteredValues();
		}

		/// <summary>
		/// In the Valdaza configuration only None and the two discharge management values are
		/// offered; otherwise every PatientAsv value is listed. The query is deferred, so it is
		/// evaluated each time the list is enumerated.
		/// </summary>
		private IEnumerable<PatientAsv> GetFilteredValues()
		{
			if (Config.App.IsValdaza)
			{
				return from value
					   in Enum.GetValues(typeof(PatientAsv)).Cast<PatientAsv>()
					   where value == PatientAsv.None || value == PatientAsv.DischargeManagement || value == PatientAsv.DischargeManagementSubstitutePrescription
					   select value;
			}
			else
			{
				return from value
					   in Enum.GetValues(typeof(PatientAsv)).Cast<PatientAsv>()
					   select value;
			}
		}


		public string SaveSmcBCardData()
		{
			// Copies the stamp's organization fields onto the selected SMC-B card; both
			// SelectedSmcBCard and ElectronicDoctorStamp are dereferenced unchecked, so both must
			// be set before calling.
			SelectedSmcBCard.IdentifierType = ElectronicDoctorStamp.ElectronicOrganizationIdentifierType;
			SelectedSmcBCard.Name = ElectronicDoctorStamp.ElectronicOrganizationName;
			SelectedSmcBCard.Identifier = ElectronicDoctorStamp.ElectronicOrganizationIdentifier;
			SelectedSmcBCard.Street = ElectronicDoctorStamp.ElectronicOrganizationStreet;
			SelectedSmcBCard.HouseNumber = ElectronicDoctorStamp.ElectronicOrganizationHouseNumber;
			SelectedSmcBCard.AddressSuffix = ElectronicDoctorStamp.ElectronicOrganizationAddressSuffix;
			SelectedSmcBCard.LandCode = ElectronicDoctorStamp.ElectronicOrganizationLandCode;
			SelectedSmcBCard.ZipCode = ElectronicDoctorStamp.ElectronicOrganizationZipCode;
			SelectedSmcBCard.City = ElectronicDoctorStamp.ElectronicOrganizationCity;
			SelectedSmcBCard.Phone = ElectronicDoctorStamp.ElectronicOrganizationPhone;
			SelectedSmcBCard.Fax = ElectronicDoctorStamp.ElectronicOrganizationFax;
			SelectedSmcBCard.Email = ElectronicDoctorStamp.ElectronicOrganizationEmail;

			// The combo box selection is logged only when the view's combo exists; the following
			// trace lines use null-conditional access, so a missing parent or ERP object still
			// logs.
			if(View.cmbSmcBCards != null)
				Log.Write(LogEntrySeverity.System, LogEntrySource.Prescription, LogEntryType.Trace, "PopupEditPrescriptionData  View.cmbSmcBCards.SelectedValue.ToString() " + View.cmbSmcBCards?.SelectedValue?.ToString() + " View.cmbSmcBCards.SelectedItem.ToString() " + View.cmbSmcBCards?.SelectedItem?.ToString() + "  ");
			Log.Write(LogEntrySeverity.System, LogEntrySource.Prescription, LogEntryType.Trace, "SaveSmcBCardData  SelectedSmcBCard?.Parent?.Url " + SelectedSmcBCard?.Parent?.Url + " SelectedSmcBCard?.Parent?.UserName " + SelectedSmcBCard?.Parent?.UserName+ "  ");
			Log.Write(LogEntrySeverity.System, LogEntrySource.Prescription, LogEntryType.Trace, "SaveSmcBCardData  SelectedSmcBCard?.ErpObject?.Identifier " + SelectedSmcBCard?.ErpObject?.Identifier + " SelectedSmcBCard?.ErpObject?.TelematikId " + SelectedSmcBCard?.ErpObject?.TelematikId+ "  ");




			// Only the card's parent entry and its ERP object are passed on, and Ti's result
			// string is returned unchanged to the caller.
			return Ti.SaveOrganization(
				SelectedSmcBCard.Parent,
				SelectedSmcBCard.ErpObject);
		}

		public string SaveHbaCardData()
		{
			// Same pattern for the practitioner: the stamp's issuing name, title, qualification
			// and identifier fields overwrite the selected HBA card's values before saving.
			SelectedHbaCard.Title = ElectronicDoctorStamp.ElectronicPractitionerIssuingTitle;
			SelectedHbaCard.NameSuffix = ElectronicDoctorStamp.ElectronicPractitionerIssuingNameSuffix;
			SelectedHbaCard.NamePrefixWord = ElectronicDoctorStamp.ElectronicPractitionerIssuingNamePrefixWord;
			SelectedHbaCard.FirstName = ElectronicDoctorStamp.ElectronicPractitionerIssuingFirstName;
			SelectedHbaCard.LastName = ElectronicDoctorStamp.ElectronicPractitionerIssuingLastName;
			SelectedHbaCard.QualificationJobTitle = ElectronicDoctorStamp.ElectronicPractitionerIssuingQualificationJobTitle;
			SelectedHbaCard.IdentifierType = ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifierType;
			SelectedHbaCard.Identifier = ElectronicDoctorStamp.ElectronicPractitionerIssuingIdentifier;

			return Ti.SavePractitioner(SelectedHbaCard.Parent, SelectedHbaCard.ErpObject);
		}

		private void RefreshHbaCommand_Execute() 
		{
			// Filled only in the Run callback and then assigned to HbaCards as a whole, replacing
			// the previous collection rather than changing it.
			var hbaCards = new ObservableCollection<TIHbaCard>();
			Async.Create(() =>
			{
				var entries = GetModels();
				foreach (var entry in entries)
				{
					var cardInfos = Ti.GetCardInfos(entry);
					if (cardInfos == null || !cardInfos.Any()) continue;
					foreach (var newCardInfo in cardInfos)
					{
						// Infos whose TelematikId already belongs to a card of this entry are
						// skipped, and only HBA infos become cards; if the entry holds X and the
						// service returns X and a new HBA Y, only Y is added.
						if (entry.Cards.Any(ci => ci.CardInfo.TelematikId == newCardInfo.TelematikId))
							continue;
						if (newCardInfo.CardType == TiCardType.Hba)
						{
							entry.Cards.Add(new TIHbaCard(newCardInfo) { Parent = entry });
						}
					}
					var hbaCardDatas = entry.Cards.Where(c => c.CardInfo.CardType == TiCardType.Hba);
					foreach (var card in hbaCardDatas)
					{
						var hba = card as TIHbaCard;
						if (hba != null && hba.Parent != null)
						{
							// The shared Ti.TIEntryModel is switched to each card's parent right
							// before the lookup and stays on the last processed entry; a null
							// result keeps the card's existing ERP object.
							Ti.TIEntryModel = hba.Parent;
							var pr = Ti.PractitionerByTelematikId(hba.ErpObject.TelematikId);
							hba.ErpObject = pr ?? hba.ErpObject;
						}
					}
				}
				return new
				{
					entries
				};
			})
			.BusyIndicator(View)
			.Run(data =>
			{
				foreach (var model in data.entries)
				{
					var hbaCardDatas = model.Cards.Where(c => c.CardInfo.CardType == TiCardType.Hba);
					foreach (var card in hbaCardDatas)
					{
						var hba = card as TIHbaCard;
						// Cards from all entries are deduplicated by Iccsn, so a card reached
						// through two entries is listed once, the first found winning.
						if (hba != null && hba.Parent != null && !hbaCards.Any(hc => hc.CardInfo.Iccsn == card.CardInfo.Iccsn))
						{
							hbaCards.Add(hba);
						}
					}
					// An existing selection is kept; otherwise the first card of this entry whose
					// ERP identifier equals the main window patient's BundleLanr is chosen, and
					// the as-cast gives null for a non-HBA match, leaving later entries a chance.
					if (model.Cards != null && SelectedHbaCard == null)
					{
						SelectedHbaCard = model.Cards.FirstOrDefault(c =>
							Singletons.ViewModels.MainWindow.PatientModel.BundleLanr != null &&
							c.ErpObject.Identifier == Singletons.ViewModels.MainWindow.PatientModel.BundleLanr) as TIHbaCard;
					}
				}
				// Clears the stamp's issuing names on every refresh, so ElectronicDoctorStamp must
				// be non-null by now.
				ElectronicDoctorStamp.ElectronicPractitionerIssuingFirstName = string.Empty;
				ElectronicDoctorStamp.ElectronicPractitionerIssuingLastName = string.Empty;

				HbaCards = hbaCards;
				// The same collection instance goes to the prescription popup view model, so both
				// hold identical card objects.
				Singletons.ViewModels.PopupPrescription.HbaCards = HbaCards ?? new ObservableCollection<TIHbaCard>();
			});
		}

		internal static List<TIEntryModel> GetModels()
		{
			var entries = new List<TIEntryModel>();
			// A missing key value gives no entries and empty items are dropped, so "A,,B" yields
			// keys A and B, read as A.Url, A.UserName and A.Password.
			var modelKeys = (Singletons.Session.UserManagementClient.GetDictionaryValue("EasyTIEntry.Key")?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)) ?? new string[] { };
			foreach (var modelKey in modelKeys)
			{
				var entry = new TIEntryModel
				{
					Url = Singletons.Session.UserManagementClient.GetDictionaryValue(modelKey + ".Url"),
					UserName = Singletons.Session.UserManagementClient.GetDictionaryValue(modelKey + ".UserName"),
					Password = Singletons.Session.UserManagementClient.GetDictionaryValue(modelKey + ".Password"),
				};
				// Entries lacking any of the three values are skipped, and one identical in all
				// three to an earlier entry is added only once.
				if (entry.Url.IsNullOrWhiteSpace() || entry.UserName.IsNullOrWhiteSpace() || entry.Password.IsNullOrWhiteSpace())
					continue;
				if (!entries.Any(m => m.Url == entry.Url && m.UserName == entry.UserName && m.Password == entry.Password))
				{
					entries.Add(entry);
				}
			}
			return entries;
		}
	}
}
