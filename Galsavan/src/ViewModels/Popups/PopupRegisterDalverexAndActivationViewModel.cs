/*
 * Holds the state of the popup used to register a user and activate a licence: the new user, the
 * licence modules, the UI config and the chosen profession type. The doctor, dentist and
 * psychotherapist flags exclude each other, and each type setter clears the licence modules of the
 * other types. The base constructor loads the promo codes valid today from the order server. The
 * public constructor then sets the view, user, licence and UI config, and checks which base
 * licences other users already hold. Commands open the terms and privacy documents either from the
 * local help folder or by download.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Windows;
using System.Xml.Serialization;

using GalsavanData.Configuration;
using GalsavanData.OrderServer;
using GalsavanData.UserManagement;
using GalsavanData.Dalverex.Entities;
using GalsavanData.UserManagement.Entities;

using ObnoNix.Models;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.Data;
using ZalvoVel.UI;

using ValbeRia;
using ValbeRia.Logging;



namespace Galsavan.ViewModels.Popups
{
	public class PopupRegisterDalverexAndActivationViewModel : ViewModelBase
	{
		#region Attributes

		private GalsavanUser _User;

		private string _SelectedPrimarySystemProduct;

		private bool _TosAccepted;

		private bool _NewsletterGelbeListe;

		private bool _IsDoctor;

		private bool _IsDentist;

		private bool _IsPsychotherapist;

		private bool _isHzv;

		private UserLicense _License;

		private UiConfig _UiConfig;

		private bool _LicenseBaseDoctorExists;

		private bool _LicenseBaseDentistExists;

		private bool _LicenseBasePsychotherapistExists;

		private string _PromoCode;

		private PromoCodeThin[] _ValidPromoCodes;

		private DalverexProfession _Profession;

		private DalverexDiscipline _Discipline;

		private string _PracticeName;

		#endregion

		#region Properties

		public Command TosCommand
		{
			get { return RegisterCommand(() => TosCommand, () => new Command(TosCommand_Execute)); }
		}

		public Command PrivacyPolicyCommand
		{
			get { return RegisterCommand(() => PrivacyPolicyCommand, () => new Command(PrivacyPolicyCommand_Execute)); }
		}

		public Command GeneralTermsAndConditionsCommand
		{
			get { return RegisterCommand(() => GeneralTermsAndConditionsCommand, () => new Command(GeneralTermsAndConditionsCommand_Execute)); }
		}

		public PopupRegisterVidalAndActivation View { get; private set; }

		public bool IsDoctor
		{
			get { return _IsDoctor; }
			set
			{
				// The value is stored before the branch, so the other setters called below see
				// this type as already set. License must be non-null before any type is set to
				// true.
				Set(ref _IsDoctor, value, nameof(IsDoctor));
				if (IsDoctor)
				{
					// Clearing the other types runs their setters too, so OnTypeChanged fires once
					// for each cleared type as well as for this one.
					IsDentist = false;
					IsPsychotherapist = false;
					License.ModuleDentist = false;
					License.ModuleDentistGroup = false;
					License.ModulePsychotherapist = false;
					License.ModulePsychotherapistGroup = false;
					License.ModuleHzv = false;
					License.ModuleAdFree = false;
					// IsDoctor is true at this point, so the IsHzv setter writes false to
					// ModuleHzv and ModuleAdFree once more.
					IsHzv = false;
				}
				RaisePropertyChanged(nameof(IsTypeSelected));
				OnTypeChanged();
			}
		}

		public bool IsDentist
		{
			get { return _IsDentist; }
			set
			{
				Set(ref _IsDentist, value, nameof(IsDentist));
				if (_IsDentist)
				{
					IsDoctor = false;
					IsPsychotherapist = false;
					License.ModuleBase = false;
					License.ModuleAdditionalDoctor = false;
					License.ModulePsychotherapist = false;
					License.ModulePsychotherapistGroup = false;
					License.ModuleHzv = false;
					// IsDoctor was set false above, so the IsHzv = false call below leaves
					// ModuleAdFree at true. If that call came before IsDoctor = false, ad-free
					// would be reset to false.
					License.ModuleAdFree = true;
					IsHzv = false;
				}
				RaisePropertyChanged(nameof(IsTypeSelected));
				OnTypeChanged();
			}
		}

		public bool IsPsychotherapist
		{
			get { return _IsPsychotherapist; }
			set
			{
				Set(ref _IsPsychotherapist, value, nameof(IsPsychotherapist));
				if (_IsPsychotherapist)
				{
					IsDoctor = false;
					IsDentist = false;
					License.ModuleBase = false;
					License.ModuleAdditionalDoctor = false;
					License.ModuleDentist = false;
					License.ModuleDentistGroup = false;
					License.ModuleHzv = false;
					License.ModuleAdFree = true;
					IsHzv = false;
				}
				RaisePropertyChanged(nameof(IsTypeSelected));
				OnTypeChanged();
			}
		}

		public bool IsHzv
		{
			get { return _isHzv; }
			set
			{
				Set(ref _isHzv, value, nameof(IsHzv));
				// The licence modules follow HZV only for doctors; for other types only the flag
				// changes.
				if (IsDoctor)
				{
					License.ModuleHzv = value;
					License.ModuleAdFree = value;
				}
			}
		}

		public UserLicense License
		{
			get { return _License; }
			set { Set(ref _License, value, nameof(License)); }
		}

		public GalsavanUser User
		{
			get { return _User; }
			set { Set(ref _User, value, nameof(User)); }
		}

		public string SelectedPrimarySystemProduct
		{
			get { return _SelectedPrimarySystemProduct; }
			set { Set(ref _SelectedPrimarySystemProduct, value, nameof(SelectedPrimarySystemProduct)); }
		}

		public bool TosAccepted
		{
			get { return _TosAccepted; }
			set { Set(ref _TosAccepted, value, nameof(TosAccepted)); }
		}

		public bool NewsletterGelbeListe
		{
			get { return _NewsletterGelbeListe; }
			set { Set(ref _NewsletterGelbeListe, value, nameof(NewsletterGelbeListe)); }	
		}

		public UiConfig UiConfig
		{
			get { return _UiConfig; }
			set { Set(ref _UiConfig, value, nameof(UiConfig)); }
		}

		public bool LicenseBaseDoctorExists
		{
			get { return _LicenseBaseDoctorExists; }
			set { Set(ref _LicenseBaseDoctorExists, value, nameof(LicenseBaseDoctorExists)); }
		}

		public bool LicenseBaseDentistExists
		{
			get { return _LicenseBaseDentistExists; }
			set { Set(ref _LicenseBaseDentistExists, value, nameof(LicenseBaseDentistExists)); }
		}

		public bool LicenseBasePsychotherapistExists
		{
			get { return _LicenseBasePsychotherapistExists; }
			set { Set(ref _LicenseBasePsychotherapistExists, value, nameof(LicenseBasePsychotherapistExists)); }
		}

		public string PromoCode
		{
			get { return _PromoCode;  }
			set { Set(ref _PromoCode, value, nameof(PromoCode)); }
		}

		public PromoCodeThin[] ValidPromoCodes
		{	
			get { return _ValidPromoCodes; }
			set { Set(ref _ValidPromoCodes, value, nameof(ValidPromoCodes)); }
		}

		/// <summary>
		/// This value has no backing field, so each type setter raises its change notification
		/// itself.
		/// </summary>
		public bool IsTypeSelected => IsDoctor || IsDentist || IsPsychotherapist;

		public string[] PrimarySystemProducts
		{
			get
			{
				// The list is sorted without regard to case, and the extra entry is added after
				// sorting, so it always comes last. The list is rebuilt on every read.
				var primarySystemProducts = DataLookup.PrimarySystemProducts
					.OrderBy(product => product, StringComparer.OrdinalIgnoreCase);
				var primarySystemProductsExtended = primarySystemProducts
					.Concat("- anderes Primärsystem -");
				string[] primarySystemProductsArray = primarySystemProductsExtended.ToArray();
				return primarySystemProductsArray;
			}
		}

		public DalverexProfession Profession
		{
			get { return _Profession; }
			set { Set(ref _Profession, value, nameof(Profession)); }
		}

		public DalverexDiscipline Discipline
		{
			get { return _Discipline; }
			set { Set(ref _Discipline, value, nameof(Discipline)); }
		}

		public string PracticeName
		{
			get { return _PracticeName; }
			set { Set(ref _PracticeName, value, nameof(PracticeName)); }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// The licence order form (PopupActivationViewModel) shares the type setters and promo codes.
		/// </summary>
		protected PopupRegisterDalverexAndActivationViewModel()
		{
			// Keeps the codes where today falls within ValidFrom and ValidTo, counting both days
			// and ignoring the time of day. A code whose ValidTo is today stays valid for all of
			// today. This calls the order server during construction.
			ValidPromoCodes = OrderServerClient.GetPromoCodes()
				.Where(promoCode => DateTime.Today >= promoCode.ValidFrom.Date)
				.Where(promoCode => DateTime.Today <= promoCode.ValidTo.Date)
				.Select(promoCode => new PromoCodeThin(promoCode))
				.ToArray();
		}

		public PopupRegisterDalverexAndActivationViewModel(PopupRegisterVidalAndActivation view) : this()
		{
			View = view;

			User = new GalsavanUser()
			{
				IsDalverex = true,
			};

			License = new UserLicense()
			{
				SpecialPromotionEPrescription = true,
			};

			// Each licence check below fetches the user list on its own, so construction makes
			// three separate user queries.
			UiConfig = new UiConfig(Config.ViewState.CurrentUiConfig);
			LicenseBaseDoctorExists = IsLicenseBaseDoctorExists();
			LicenseBaseDentistExists = IsLicenseBaseDentistExists();
			LicenseBasePsychotherapistExists = IsLicenseBasePsychotherapistExists();
		}

		private bool IsLicenseBaseDoctorExists()
		{
			GalsavanUserCollection users = Singletons.Session.UserManagementClient.GetUsers();

			// True when at least one user has the module set and an expiry date of today or later.
			// A null user list, config or licence counts as no match, and the call then returns
			// false.
			return users?.Any(
						user => user.UiConfig?.License?.ModuleBase == true &&
								user.UiConfig?.License?.ModuleBaseExpiry != null &&
								user.UiConfig?.License?.ModuleBaseExpiry.Value >= DateTime.Today
				) ?? false;
		
		}

		private bool IsLicenseBaseDentistExists()
		{
			GalsavanUserCollection users = Singletons.Session.UserManagementClient.GetUsers();

			return users?.Any(
						user => user.UiConfig?.License?.ModuleDentist == true &&
								user.UiConfig?.License?.ModuleDentistExpiry != null &&
								user.UiConfig?.License?.ModuleDentistExpiry.Value >= DateTime.Today
				) ?? false;
		}

		private bool IsLicenseBasePsychotherapistExists()
		{
			GalsavanUserCollection users = Singletons.Session.UserManagementClient.GetUsers();

			return users?.Any(
						user => user.UiConfig?.License?.ModulePsychotherapist == true &&
								user.UiConfig?.License?.ModulePsychotherapistExpiry != null &&
								user.UiConfig?.License?.ModulePsychotherapistExpiry.Value >= DateTime.Today
				) ?? false;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Revalidates the licence validator on the view after any type change. This needs View to
		/// be set unless a derived class overrides it.
		/// </summary>
		protected virtual void OnTypeChanged()
		{
			View.valLicense.RaiseValidate();
		}

		private void TosCommand_Execute()
		{
			// A null root directory, a null path or a missing file all fall through to the log
			// entry and the error dialog below.
			if (Storage.Paths.ApplicationRootDirectory != null)
			{
				string tosUrl = Storage.ApplicationRootDirectory("help", "AGB.pdf");
				if (tosUrl != null && File.Exists(tosUrl))
				{
					PopupContentViewer contentViewer = PopupContentViewer.CreatePdf("Allgemeinen Geschäftsbedingungen", Blob.FromFile(tosUrl));
					contentViewer.Show();
					return;
				}
			}

			Log.Write(LogEntrySeverity.Error, LogEntrySource.UI, LogEntryType.None, "File 'AGB.pdf' not found.");
			Dialog.Error("'AGB.pdf' konnte nicht geöffnet werden.");
		}


		private void GeneralTermsAndConditionsCommand_Execute()
		{
			// Blob stays null when the download throws, so after the error dialog no viewer is
			// opened.
			Blob blob = null;
			try
			{
				using (var webClient = new WebClient())
				{
					blob = new Blob(string.Empty, webClient.DownloadData("https://documents.example/terms-of-sale.pdf"));
				}
			}
			catch (Exception)
			{

				Log.Write(LogEntrySeverity.Error, LogEntrySource.UI, LogEntryType.None, "General terms and conditions could not be loaded.");
				Dialog.Error("Allgemeine Geschäftsbedingungen konnten nicht geöffnet werden. Bitte prüfen Sie Ihre Internetverbindung");
			}

			if (blob != null)
			{
				PopupContentViewer contentViewer = PopupContentViewer.CreatePdf("Allgemeine Geschäftsbedingungen", blob);
				contentViewer.Show();
			}
		}

		private void PrivacyPolicyCommand_Execute()
		{
			if (Storage.Paths.ApplicationRootDirectory != null)
			{
				string privacyPolicyUrl = Storage.ApplicationRootDirectory("help", "Datenschutz.pdf");
				if (privacyPolicyUrl != null && File.Exists(privacyPolicyUrl))
				{
					PopupContentViewer contentViewer = PopupContentViewer.CreatePdf("Datenschutzerklärung", Blob.FromFile(privacyPolicyUrl));
					contentViewer.Show();
					return;
				}
			}

			Log.Write(LogEntrySeverity.Error, LogEntrySource.UI, LogEntryType.None, "File 'Datenschutz.pdf' not found.");
			Dialog.Error("'Datenschutz.pdf' konnte nicht geöffnet werden.");
		}

		public bool IsPromoCodeValid(string promoCode, out string caseSensitivePromoCode)
		{
			// The match ignores case but returns the stored spelling. For example, input "abc"
			// against a stored "ABC" gives "ABC" and true. An input with no match gives null and
			// false.
			caseSensitivePromoCode = ValidPromoCodes
				.FirstOrDefault(valid => valid.Code.Equals(promoCode, StringComparison.OrdinalIgnoreCase))?.Code;
			return caseSensitivePromoCode != null;
		}

		public bool IsPromoCodeInstantAccess(string promocode)
		{
			// The lookup below is case-sensitive, and First throws when no code matches. Pass a
			// code whose spelling matches a stored code exactly, such as the one IsPromoCodeValid
			// returns.
			if(promocode.IsNullOrEmpty())
				return false;
			return
				ValidPromoCodes
					.First(x => x.Code.Equals(promocode))
					.InstantAccess;
		}

		#endregion // Methods
	}
}
