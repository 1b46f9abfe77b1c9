namespace Galsavan
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using ObnoNix;
	using GalsavanData.DataService.Entities;
	using ZalvoVel;
	using ZalvoVel.Extensions;
	using ValbeRia.Data;
	using ValbeRia.Entities;

	/// <summary>
	/// Describes a <see cref="Patient"/> that is printed on a <see cref="Prescription"/>.
	/// </summary>
	public sealed class PrescriptionPatient : ZalvoVel.UI.Data.ObservableObject
	{
		#region Fields

		private string _InsuranceCompany;

		private string _Wop;

		private string _LastName;

		private string _FirstNameSingle;

		private string _FirstName;

		private string _Title;

		private string _NameSuffix;

		private string _PrefixWord;

		private string _Address1;

		private string _Street;

		private string _HouseNumber;

		private string _Address2;

		private string _CountryCode;

		private string _ZipCode;

		private string _City;

		private string _Birthday;

		private string _BirthdayLong;

		private string _InsuranceEndDate;

		private bool? _PatientPayment;

		private string _Iknr;

		private string _AlternativeIknr;

		private string _InsuranceID;

		private string _Status;

		private string _Bsnr;

		private string _Lanr;

		private string _Date;

		private string _InsuranceProviderDisplay;

		private PatientInsuranceProvider _InsuranceProvider;

		private bool _PatientWithoutIknr;

		private PrescriptionModel _PrescriptionModel;

		/// <summary>
		/// Indicates whether <see cref="InsuranceCompany"/> is valid.
		/// </summary>
		private bool _IsInsuranceCompanyValid = true;

		/// <summary>
		/// Indicates whether <see cref="Wop"/> is valid.
		/// </summary>
		private bool _IsWopValid = true;

		/// <summary>
		/// Indicates whether <see cref="LastName"/> is valid.
		/// </summary>
		private bool _IsLastNameValid = true;

		/// <summary>
		/// Indicates whether <see cref="FirstName"/> is valid.
		/// </summary>
		private bool _IsFirstNameValid = true;

		/// <summary>
		/// Indicates whether <see cref="Address1"/> is valid.
		/// </summary>
		private bool _IsAddress1Valid = true;

		/// <summary>
		/// Indicates whether <see cref="CountryCode"/> is valid.
		/// </summary>
		private bool _IsCountryCodeValid = true;

		/// <summary>
		/// Indicates whether <see cref="ZipCode"/> is valid.
		/// </summary>
		private bool _IsZipCodeValid = true;

		/// <summary>
		/// Indicates whether <see cref="Address2"/> is valid.
		/// </summary>
		private bool _IsAddress2Valid = true;

		/// <summary>
		/// Indicates whether <see cref="Birthday"/> is valid.
		/// </summary>
		private bool _IsBirthdayValid = true;

		/// <summary>
		/// Indicates whether <see cref="BirthdayLong"/> is valid.
		/// </summary>
		private bool _IsBirthdayLongValid = true;

		/// <summary>
		/// Indicates whether <see cref="InsuranceEndDate"/> is valid.
		/// </summary>
		private bool _IsInsuranceEndDateValid = true;

		/// <summary>
		/// Indicates whether the Patient's IKNR is valid.
		/// </summary>
		private bool _IsIknrValid = true;

		/// <summary>
		/// Indicates whether <see cref="InsuranceID"/> is valid.
		/// </summary>
		private bool _IsInsuranceIDValid = true;

		/// <summary>
		/// Indicates whether <see cref="InsuranceProvider"/> is valid.
		/// </summary>
		private bool _IsInsuranceProviderValid = true;

		/// <summary>
		/// Indicates whether <see cref="Bsnr"/> is valid.
		/// </summary>
		private bool _IsBsnrValid = true;

		/// <summary>
		/// Indicates whether <see cref="Lanr"/> is valid.
		/// </summary>
		private bool _IsLanrValid = true;

		/// <summary>
		/// Indicates whether <see cref="Date"/> is valid.
		/// </summary>
		private bool _IsDateValid = true;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="PrescriptionPatient" /> class.
		/// </summary>
		public PrescriptionPatient()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PrescriptionPatient" /> class.
		/// </summary>
		/// <param name="patient">
		/// The <see cref="Patient" />.
		/// </param>
		/// <param name="insuranceCompanyGroup">
		/// The <see cref="GalsavanInsuranceCompanyGroup" />.
		/// </param>
		/// <param name="bsnr">
		/// The Bsnr.
		/// </param>
		/// <param name="lanr">
		/// The LANR.
		/// </param>
		public PrescriptionPatient(Patient patient, GalsavanInsuranceCompanyGroup insuranceCompanyGroup, string bsnr, string lanr, PrescriptionModel prescriptionModel)
			: this()
		{
			// Patient
			string Concatenate(string[] values)
			{
				// Joins the non-empty parts with single spaces. The result is trimmed after each
				// step, so null or blank parts add no extra spaces. If every part is null, the
				// result is an empty string, not null.
				var result = default(string);

				foreach (var value in values)
				{
					result = (result + " " + value).Trim();
				}

				return result;
			}
			// For the insurer name, the group name is preferred and cut at the first "(". The
			// patient's own insurer name is used only when the group or its name is missing.
			this.InsuranceCompany = insuranceCompanyGroup?.Name?.SubstringUntil("(").Trim() ?? patient?.InsuranceCompanyName;
			this.Wop = patient?.Wop;
			this.LastName = patient?.LastName;
			this.Title = patient?.Title;
			this.FirstNameSingle = patient?.FirstName;
			this.NameSuffix = patient?.NameSuffix;
			this.PrefixWord = patient?.PrefixWord;
			// FirstName is the full printed name line, with title, first name, suffix and prefix
			// word. FirstNameSingle holds only the first name.
			this.FirstName = Concatenate(new string[] { patient?.Title, patient?.FirstName, patient?.NameSuffix, patient?.PrefixWord });
			this.Address1 = this.PrepareValueForAddress1(patient);
			// The country is mapped through the lookup, falling back to the raw code, and put
			// ahead of zip and city. For example "D", "12345" and "Berlin" give "D 12345 Berlin"
			// before the 24-character cut.
			this.Address2 = Concatenate(new string[] { (patient != null && !string.IsNullOrWhiteSpace(patient.CountryCode)) ? DataLookup.CountryCodes.ValueOrDefault(patient.CountryCode, patient.CountryCode) : null, patient?.ZipCode, patient?.City });
			// If the patient has no country code, "D" is used, so IsCountryCodeValid only fails
			// when the value is cleared afterwards.
			this.CountryCode = (patient != null && !string.IsNullOrWhiteSpace(patient.CountryCode)) ? DataLookup.CountryCodes.ValueOrDefault(patient.CountryCode, patient.CountryCode) : "D";
			this.ZipCode = patient?.ZipCode;
			this.City = patient?.City;
			this.Birthday = this.GetBirthday(patient);
			this.BirthdayLong = this.GetBirthdayLong(patient);
			this.InsuranceEndDate = this.GetInsuranceEndDate(patient);
			this.PatientPayment = patient?.PatientPayment;
			this.Iknr = patient?.Iknr;
			this.AlternativeIknr = patient?.AlternativeIknr;
			this.PatientWithoutIknr = patient?.PatientWithoutIknr ?? false;
			this.InsuranceID = patient?.InsuranceID;
			this.Status = this.GetStatus(patient);
			this.Bsnr = bsnr;
			this.Lanr = lanr;
			// The date uses the current local date, formatted with the invariant culture as
			// dd.MM.yy.
			this.Date = DateTime.Now.ToStringInvariant("dd.MM.yy");
			// The provider is set before its display text is computed. The display setter then
			// maps the text back to a provider and updates the main window's current patient.
			this.InsuranceProvider = patient == null ? PatientInsuranceProvider.None : patient.InsuranceProvider;
			this.InsuranceProviderDisplay = this.InsuranceProvider.GetDescription2();
			this.PrescriptionModel = prescriptionModel;
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Gets or sets the name of the insurance company.
		/// </summary>
		public string InsuranceCompany
		{
			get
			{
				return _InsuranceCompany;
			}
			set
			{
				Set(ref _InsuranceCompany, value?.Left(24));
			}
		}

		/// <summary>
		/// Gets or sets the WOP.
		/// </summary>
		public string Wop
		{
			get
			{
				return _Wop;
			}
			set
			{
				Set(ref _Wop, value?.Left(2));
			}
		}

		/// <summary>
		/// Gets or sets the patient's last name without title and suffix.
		/// </summary>
		public string LastName
		{
			get
			{
				return _LastName;
			}
			set
			{
				Set(ref _LastName, value?.Left(30));
			}
		}

		/// <summary>
		/// Gets or sets the patient's first name.
		/// </summary>
		public string FirstNameSingle
		{
			get
			{
				return _FirstNameSingle;
			}
			set
			{
				Set(ref _FirstNameSingle, value?.Left(21));
			}
		}

		/// <summary>
		/// Gets or sets the patient's first name.
		/// </summary>
		public string FirstName
		{
			get
			{
				return _FirstName;
			}
			set
			{
				Set(ref _FirstName, value?.Left(45));
			}
		}

		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				Set(ref _Title, value?.Left(20));
			}
		}

		/// <summary>
		/// Gets or sets a name suffix.
		/// </summary>
		public string NameSuffix
		{
			get
			{
				return _NameSuffix;
			}
			set
			{
				Set(ref _NameSuffix, value?.Left(20));
			}
		}

		/// <summary>
		/// Gets or sets a prefix word.
		/// </summary>
		public string PrefixWord
		{
			get
			{
				return _PrefixWord;
			}
			set
			{
				Set(ref _PrefixWord, value?.Left(20));
			}
		}

		/// <summary>
		/// Gets or sets the address.
		/// </summary>
		public string Address1
		{
			get
			{
				return _Address1;
			}
			set
			{
				Set(ref _Address1, value?.Left(30));
			}
		}

		/// <summary>
		/// Gets or sets the street and/or house number.
		/// </summary>
		public string Street
		{
			get
			{
				return _Street;
			}
			set
			{
				Set(ref _Street, value?.Left(46));
			}
		}

		/// <summary>
		/// Gets or sets the house number.
		/// </summary>
		public string HouseNumber
		{
			get
			{
				return _HouseNumber;
			}
			set
			{
				Set(ref _HouseNumber, value?.Left(9));
			}
		}

		/// <summary>
		/// Gets or sets the second part of the address.
		/// </summary>
		public string Address2
		{
			get
			{
				return _Address2;
			}
			set
			{
				Set(ref _Address2, value?.Left(24));
			}
		}

		/// <summary>
		/// Gets or sets the country code.
		/// </summary>
		public string CountryCode
		{
			get
			{
				return _CountryCode;
			}
			set
			{
				Set(ref _CountryCode, value?.Left(3));
			}
		}

		/// <summary>
		/// Gets or sets the zip code.
		/// </summary>
		public string ZipCode
		{
			get
			{
				return _ZipCode;
			}
			set
			{
				Set(ref _ZipCode, value?.Left(10));
			}
		}

		/// <summary>
		/// Gets or sets the city.
		/// </summary>
		public string City
		{
			get
			{
				return _City;
			}
			set
			{
				Set(ref _City, value?.Left(40));
			}
		}

		/// <summary>
		/// Gets or sets the birthday.
		/// </summary>
		public string Birthday
		{
			get
			{
				return _Birthday;
			}
			set
			{
				Set(ref _Birthday, value?.Left(8));
			}
		}

		/// <summary>
		/// Gets or sets the birthday (long).
		/// </summary>
		public string BirthdayLong
		{
			get
			{
				return _BirthdayLong;
			}
			set
			{
				Set(ref _BirthdayLong, value);
			}
		}

		/// <summary>
		/// Gets or sets the insurance end date.
		/// </summary>
		public string InsuranceEndDate
		{
			get
			{
				return _InsuranceEndDate;
			}
			set
			{
				Set(ref _InsuranceEndDate, value?.Left(5));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the patient pays himself.
		/// </summary>
		public bool? PatientPayment
		{
			get
			{
				return _PatientPayment;
			}
			set
			{
				Set(ref _PatientPayment, value);
			}
		}

		/// <summary>
		/// Gets or sets the IKNR.
		/// </summary>
		public string Iknr
		{
			get
			{
				return _Iknr;
			}
			set
			{
				Set(ref _Iknr, value?.Left(9));
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="PatientInsuranceProvider.ProfessionalAssociation" /> or <see cref="PatientInsuranceProvider.AccidentPayor" />
		/// specific IKNR.
		/// </summary>
		public string AlternativeIknr
		{
			get
			{
				return _AlternativeIknr;
			}
			set
			{
				Set(ref _AlternativeIknr, value?.Left(9));
			}
		}

		/// <summary>
		/// Gets or sets the insurance ID.
		/// </summary>
		public string InsuranceID
		{
			get
			{
				return _InsuranceID;
			}
			set
			{
				Set(ref _InsuranceID, value?.Left(12));
			}
		}

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		public string Status
		{
			get
			{
				return _Status;
			}
			set
			{
				Set(ref _Status, value?.Left(7));
			}
		}

		/// <summary>
		/// Gets or sets the BSNR.
		/// </summary>
		public string Bsnr
		{
			get
			{
				return _Bsnr;
			}
			set
			{
				Set(ref _Bsnr, value?.Left(9));
			}
		}

		/// <summary>
		/// Gets or sets the LANR.
		/// </summary>
		public string Lanr
		{
			get
			{
				return _Lanr;
			}
			set
			{
				Set(ref _Lanr, value?.Left(9));
			}
		}

		/// <summary>
		/// Gets or sets the date.
		/// </summary>
		public string Date
		{
			get
			{
				return _Date;
			}
			set
			{
				Set(ref _Date, value?.Left(8));
			}
		}

		/// <summary>
		/// Gets or sets the insurance provider.
		/// </summary>
		public PatientInsuranceProvider InsuranceProvider
		{
			get
			{
				return _InsuranceProvider;
			}
			set
			{
				Set(ref _InsuranceProvider, value);
			}
		}

		/// <summary>
		/// Gets or sets the display-only value for <see cref="InsuranceProvider"/>.
		/// </summary>
		public string InsuranceProviderDisplay
		{
			get
			{
				return _InsuranceProviderDisplay;
			}
			// The display text is the editable side. Setting it maps the abbreviation to
			// InsuranceProvider; any unknown text maps to None. The getter does not check that the
			// display text and the provider agree.
			set
			{
				Set(ref _InsuranceProviderDisplay, value);
				RaisePropertyChanged("InsuranceProviderDisplay");

				// Keep InsuranceProvider in sync.
				switch (value?.Trim().ToUpperInvariant())
				{
					case "GKV": this.InsuranceProvider = PatientInsuranceProvider.NationalHealthInsurance; break;
					case "PKV": this.InsuranceProvider = PatientInsuranceProvider.PrivateHealthInsurance; break;
					case "BG": this.InsuranceProvider = PatientInsuranceProvider.ProfessionalAssociation; break;
					case "SEL": this.InsuranceProvider = PatientInsuranceProvider.SelfPayor; break;
					case "SOZ": this.InsuranceProvider = PatientInsuranceProvider.SocialWelfare; break;
					case "GPV": this.InsuranceProvider = PatientInsuranceProvider.NationalNursingInsurance; break;
					case "PPV": this.InsuranceProvider = PatientInsuranceProvider.PrivateNursingInsurance; break;
					case "BEI": this.InsuranceProvider = PatientInsuranceProvider.Assistance; break;
					case "SKT": this.InsuranceProvider = PatientInsuranceProvider.OtherPayor; break;
					case "UK": this.InsuranceProvider = PatientInsuranceProvider.AccidentPayor; break;
					default: this.InsuranceProvider = PatientInsuranceProvider.None; break;
				}
				RaisePropertyChanged(nameof(InsuranceProvider));

				// Also update the current/selected Patient model.
				if (Singletons.ViewModels.MainWindow.PatientModel.Patient != null)
				{
					if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.InsuranceProvider != this.InsuranceProvider)
					{
						Singletons.ViewModels.MainWindow.PatientModel.Patient.InsuranceProvider = this.InsuranceProvider;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the patient has no IKNR.
		/// </summary>
		public bool PatientWithoutIknr
		{
			get
			{
				return _PatientWithoutIknr;
			}
			set
			{
				Set(ref _PatientWithoutIknr, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating the containing <see cref="Galsavan.PrescriptionModel" />.
		/// </summary>
		public PrescriptionModel PrescriptionModel
		{
			get
			{
				return _PrescriptionModel;
			}
			set
			{
				Set(ref _PrescriptionModel, value);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the Professional Association- or-Accident-specific IKNR should be shown.
		/// </summary>
		public bool ShouldShowAlternativeIknr
		{
			get
			{
				return this.InsuranceProvider == PatientInsuranceProvider.ProfessionalAssociation || this.InsuranceProvider == PatientInsuranceProvider.AccidentPayor;
			}
		}

		/// <summary>
		/// Gets the IKNR that is to be printed on the prescription.
		/// </summary>
		public string IkNrForRecipe
		{
			get
			{
				// The alternative IKNR is used only for professional association and accident
				// payors, and only when it is non-empty. Otherwise the regular IKNR is used.
				return (ShouldShowAlternativeIknr && !AlternativeIknr.IsNullOrEmpty()) ? AlternativeIknr : Iknr;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="InsuranceCompany" /> is valid.
		/// </summary>
		public bool IsInsuranceCompanyValid
		{
			get
			{
				return _IsInsuranceCompanyValid;
			}

			set
			{
				Set(ref _IsInsuranceCompanyValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Wop" /> is valid.
		/// </summary>
		public bool IsWopValid
		{
			get
			{
				return _IsWopValid;
			}

			set
			{
				Set(ref _IsWopValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="LastName" /> is valid.
		/// </summary>
		public bool IsLastNameValid
		{
			get
			{
				return _IsLastNameValid;
			}

			set
			{
				Set(ref _IsLastNameValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="FirstName" /> is valid.
		/// </summary>
		public bool IsFirstNameValid
		{
			get
			{
				return _IsFirstNameValid;
			}

			set
			{
				Set(ref _IsFirstNameValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Address1" /> is valid.
		/// </summary>
		public bool IsAddress1Valid
		{
			get
			{
				return _IsAddress1Valid;
			}

			set
			{
				Set(ref _IsAddress1Valid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="ZipCode" /> is valid.
		/// </summary>
		public bool IsZipCodeValid
		{
			get
			{
				return _IsZipCodeValid;
			}

			set
			{
				Set(ref _IsZipCodeValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="CountryCode" /> is valid.
		/// </summary>
		public bool IsCountryCodeValid
		{
			get
			{
				return _IsCountryCodeValid;
			}

			set
			{
				Set(ref _IsCountryCodeValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Address2" /> is valid.
		/// </summary>
		public bool IsAddress2Valid
		{
			get
			{
				return _IsAddress2Valid;
			}

			set
			{
				Set(ref _IsAddress2Valid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Birthday" /> is valid.
		/// </summary>
		public bool IsBirthdayValid
		{
			get
			{
				return _IsBirthdayValid;
			}

			set
			{
				Set(ref _IsBirthdayValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="BirthdayLong" /> is valid.
		/// </summary>
		public bool IsBirthdayLongValid
		{
			get
			{
				return _IsBirthdayLongValid;
			}

			set
			{
				Set(ref _IsBirthdayLongValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="InsuranceEndDate" /> is valid.
		/// </summary>
		public bool IsInsuranceEndDateValid
		{
			get
			{
				return _IsInsuranceEndDateValid;
			}

			set
			{
				Set(ref _IsInsuranceEndDateValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the patient's IKNR is valid.
		/// </summary>
		public bool IsIknrValid
		{
			get
			{
				return _IsIknrValid;
			}

			set
			{
				Set(ref _IsIknrValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="InsuranceID" /> is valid.
		/// </summary>
		public bool IsInsuranceIDValid
		{
			get
			{
				return _IsInsuranceIDValid;
			}

			set
			{
				Set(ref _IsInsuranceIDValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="InsuranceProvider" /> is valid.
		/// </summary>
		public bool IsInsuranceProviderValid
		{
			get
			{
				return _IsInsuranceProviderValid;
			}

			set
			{
				Set(ref _IsInsuranceProviderValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Bsnr" /> is valid.
		/// </summary>
		public bool IsBsnrValid
		{
			get
			{
				return _IsBsnrValid;
			}

			set
			{
				Set(ref _IsBsnrValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Lanr" /> is valid.
		/// </summary>
		public bool IsLanrValid
		{
			get
			{
				return _IsLanrValid;
			}

			set
			{
				Set(ref _IsLanrValid, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Date" /> is valid.
		/// </summary>
		public bool IsDateValid
		{
			get
			{
				return _IsDateValid;
			}

			set
			{
				Set(ref _IsDateValid, value);
			}
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Checks whether this <see cref="PrescriptionPatient" /> is valid and returns invalid fields.
		/// </summary>
		/// <param name="document">
		/// The <see cref="PrescriptionDocument" />.
		/// </param>
		/// <param name="invalidFields">
		/// The invalid fields.
		/// </param>
		/// <returns>
		/// Whether this <see cref="PrescriptionPatient" /> is valid.
		/// </returns>
		public bool Validate(PrescriptionDocument document, out IEnumerable<InvalidField> invalidFields, out bool isShowPopup)
		{
			var validationMessage = default(string);

			// Wellform all values first.
			this.InsuranceCompany = this.InsuranceCompany.WellformString(true);
			this.Wop = Wop.WellformString(true);
			this.LastName = this.LastName.WellformString(true);
			this.Title = this.Title.WellformString(true);
			this.FirstName = this.FirstName.WellformString(true);
			this.NameSuffix = this.NameSuffix.WellformString(true);
			this.PrefixWord = this.PrefixWord.WellformString(true);
			this.Address1 = this.Address1.WellformString(true);
			this.Street = this.Street.WellformString(true);
			this.HouseNumber = this.HouseNumber.WellformString(true);
			this.Address2 = this.Address2.WellformString(true);
			this.CountryCode = this.CountryCode.WellformString(true);
			this.ZipCode = this.ZipCode.WellformString(true);
			this.City = this.City.WellformString(true);
			this.Birthday = this.Birthday.WellformString(true);
			this.InsuranceEndDate = this.InsuranceEndDate.WellformString(true);
			this.Iknr = this.Iknr.WellformString(true);
			this.InsuranceID = this.InsuranceID.WellformString(true);
			this.Status = this.Status.WellformString(true);
			this.Bsnr = this.Bsnr.WellformString(true);
			this.Lanr = this.Lanr.WellformString(true);
			this.Date = this.Date.WellformString(true);

			// Electronic prescription requires additional validation
			if (document.Type == PrescriptionType.InsuredElectronic)
			{
				// Fetch validation message
				if (!DataValidation.InsuranceIDLength(this.InsuranceID))
				{
					validationMessage = "Versichertennummer muss 10 Zeichen lang sein";
				}
				else if (!DataValidation.InsuranceIDFirstCharacter(this.InsuranceID))
				{
					validationMessage = "Das erste Zeichen muss ein Buchstabe sein";
				}
				else if (!DataValidation.InsuranceIDNumericPart(this.InsuranceID.Substring(1, 8)))
				{
					validationMessage = "Die letzten 9 Zeichen müssen Ziffern sein";
				}
				else if (!DataValidation.InsuranceIDCheckDigit(this.InsuranceID))
				{
					validationMessage = "Die Prüfziffer ist ungültig";
				}
			}

			// The company name is only required for national health insurance or an unset provider
			// on insured forms. A patient without an IKNR is exempt, except on electronic
			// prescriptions.
			this.IsInsuranceCompanyValid = ((this.PatientWithoutIknr && document.Type != PrescriptionType.InsuredElectronic) || document.Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green) || (this.InsuranceProvider != PatientInsuranceProvider.None && this.InsuranceProvider != PatientInsuranceProvider.NationalHealthInsurance) || DataValidation.Mandatory(this.InsuranceCompany));
			// Wop is skipped for private and green forms and for insured consultations.
			this.IsWopValid = document.Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green) || (DataValidation.Wop(this.Wop) || (document.Consultation && document.Type == PrescriptionType.Insured));

			this.IsLastNameValid = (DataValidation.Mandatory(this.LastName) || (document.Consultation && document.Type == PrescriptionType.Insured));
			// Electronic prescriptions check the bare first name. Other forms check the combined
			// title and name line, which an insured consultation may leave empty.
			this.IsFirstNameValid = (document.Type.Equals(PrescriptionType.InsuredElectronic) ? DataValidation.Mandatory(this.FirstNameSingle) : DataValidation.Mandatory(this.FirstName) || (document.Consultation && document.Type == PrescriptionType.Insured));

			this.IsCountryCodeValid = DataValidation.Mandatory(this.CountryCode);

			// The ZipCode is only mandatory for electronic prescriptions.
			this.IsZipCodeValid = (document.Type.Equals(PrescriptionType.InsuredElectronic) ? DataValidation.Mandatory(this.ZipCode) : true);

			// The short birthday is not checked on green or electronic forms; electronic forms
			// check BirthdayLong instead. The two numbers passed to the check differ between the
			// short and long formats.
			this.IsBirthdayValid = (document.Type == PrescriptionType.Green || document.Type == PrescriptionType.InsuredElectronic || (DataValidation.Mandatory(this.Birthday) && DataValidation.PrescriptionDocumentBirthday(this.Birthday, 8, 2)) || (document.Consultation && document.Type == PrescriptionType.Insured));
			this.IsBirthdayLongValid = (document.Type != PrescriptionType.InsuredElectronic || (DataValidation.Mandatory(this.BirthdayLong) && DataValidation.PrescriptionDocumentBirthday(this.BirthdayLong, 10, 4)));

			this.IsInsuranceEndDateValid = (DataValidation.PrescriptionDocumentInsuranceEndDate(this.InsuranceEndDate) || (document.Consultation && document.Type == PrescriptionType.Insured));

			this.IsIknrValid = ((this.PatientWithoutIknr && document.Type != PrescriptionType.InsuredElectronic) || document.Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green) || (this.InsuranceProvider != PatientInsuranceProvider.None && this.InsuranceProvider != PatientInsuranceProvider.NationalHealthInsurance) || DataValidation.Mandatory(this.Iknr) && DataValidation.Iknr(this.Iknr));
			// Insurance ID passes if the patient has no IKNR or the form is private or green, or
			// the provider is set and is none of national health insurance or professional
			// association. It also passes for a well-formed ID, for an insured consultation, and
			// for an insured form billed to a professional association. Unlike the IKNR check,
			// PatientWithoutIknr exempts even electronic prescriptions here.
			this.IsInsuranceIDValid = ((this.PatientWithoutIknr || document.Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green)) || (this.InsuranceProvider != PatientInsuranceProvider.None && this.InsuranceProvider != PatientInsuranceProvider.NationalHealthInsurance && this.InsuranceProvider != PatientInsuranceProvider.ProfessionalAssociation) || (DataValidation.Mandatory(this.InsuranceID) && DataValidation.InsuranceID(this.InsuranceID)) || ((document.Consultation && document.Type == PrescriptionType.Insured) || (document.Type == PrescriptionType.Insured && this.InsuranceProvider == PatientInsuranceProvider.ProfessionalAssociation)));
			this.IsBsnrValid = (document.Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green) || (DataValidation.Mandatory(this.Bsnr) && DataValidation.Bsnr(this.Bsnr)));
			this.IsLanrValid = (document.Type.EqualsAny(PrescriptionType.Private, PrescriptionType.Green) || (DataValidation.Mandatory(this.Lanr) && DataValidation.Lanr(this.Lanr)));
			// The date must parse as dd.MM.yy, the same format the constructor writes.
			this.IsDateValid = (this.Date.ToDateTime("dd.MM.yy") != null);

			// Provider type may stay None only on private forms or for consultations.
			this.IsInsuranceProviderValid = (document.Type.Equals(PrescriptionType.Private) || document.Consultation || this.InsuranceProvider != PatientInsuranceProvider.None);

			// The popup is only for electronic prescriptions. It appears when any field that form
			// checks fails, or when the insurance ID checks above produced a message. Wop, country
			// code, birthday, date and provider type are not part of this test.
			isShowPopup = (document.Type == PrescriptionType.InsuredElectronic && (!this.IsLastNameValid || !this.IsFirstNameValid || !this.IsBirthdayLongValid || !this.IsZipCodeValid || !this.IsInsuranceEndDateValid || !this.IsIknrValid || !this.IsInsuranceIDValid || !validationMessage.IsNullOrEmpty() || !this.IsBsnrValid || !this.IsLanrValid || !this.IsInsuranceCompanyValid));

			var fields = new List<InvalidField>
			{
				this.IsInsuranceCompanyValid ? null : new InvalidField("Krankenkasse"),
				this.IsWopValid ? null : new InvalidField("WOP"),
				this.IsLastNameValid ? null : new InvalidField("Nachname", document.Type.Equals(PrescriptionType.Insured)),
				this.IsFirstNameValid ? null : new InvalidField("Vorname", document.Type.Equals(PrescriptionType.Insured)),
				this.IsAddress1Valid ? null : new InvalidField("Adresse"),
				this.IsAddress2Valid ? null : new InvalidField("Adresse"),
				this.IsCountryCodeValid ? null : new InvalidField("Land"),
				this.IsZipCodeValid ? null : new InvalidField("PLZ"),
				this.IsBirthdayValid ? null : new InvalidField("Geburtsdatum", document.Type.Equals(PrescriptionType.Insured)),
				this.IsBirthdayLongValid ? null : new InvalidField("Geburtsdatum", document.Type.Equals(PrescriptionType.Insured)),
				this.IsInsuranceEndDateValid ? null : new InvalidField("Versicherungs-Ende"),
				this.IsIknrValid ? null : new InvalidField("Kostenträgerkennung"),
				this.IsInsuranceIDValid ? null : new InvalidField("Versichertennummer"),
				this.IsBsnrValid ? null : new InvalidField("Betriebsstättennummer"),
				this.IsLanrValid ? null : new InvalidField("Arztnummer"),
				this.IsDateValid ? null : new InvalidField("Datum"),
				this.IsInsuranceProviderValid ? null : new InvalidField("Kostenträgertyp")
			};

			// Nulls from valid fields are dropped and duplicates merged by description, so the two
			// address flags and the two birthday flags each give one entry. Under the substitute
			// procedure only fields flagged as required for it are kept; otherwise every invalid
			// field is returned.
			invalidFields = fields.ExceptNull().DistinctBy(field => field.Description).Where(field => (field.RequieredForSubstituteProcedure && document.UseSubstituteProcedure) || !document.UseSubstituteProcedure).ToArray();

			// Substitute procedure
			if (document.UseSubstituteProcedure)
			{
				// InsuranceCompany: set name
				this.InsuranceCompany = "(Ersatzverfahren)";
				this.IsInsuranceCompanyValid = true;

				// Address
				this.IsAddress1Valid = true;
				this.IsAddress2Valid = true;

				// InsuranceID
				this.IsInsuranceIDValid = true;

				// IKNR
				this.IsIknrValid = true;
			}

			// The result reflects only the filtered list, so a form can be reported valid while
			// fields left out by the substitute procedure filter are still flagged invalid.
			return invalidFields.None();
		}

		#endregion Methods

		#region Methods private

		/// <summary>
		/// Prepares the patient's <see cref="Patient.Street" /> (street and house number) for the first line of address.
		/// </summary>
		/// <param name="patient">
		/// The patient.
		/// </param>
		/// <returns>
		/// The <see cref="string" />.
		/// </returns>
		private string PrepareValueForAddress1(Patient patient)
		{
			if (patient?.Street == null)
			{
				return null;
			}

			// Make sure that HouseNumber is valid and pre-processed before assigning to whole address.
			GalsavanConvert.ExtractHouseNumber(patient.Street, out string street, out string houseNumber);
			this.Street = street;
			this.HouseNumber = houseNumber;

			// Preprocess patient.Street
			if (patient.Street.Length > 30)
			{
				// Longer than 30 characters: shorten the street and keep the house number.
				return houseNumber == null ? street.Left(30) : street.Left(29 - houseNumber.Length) + " " + houseNumber;
			}
			else
			{
				return patient.Street;
			}
		}

		/// <summary>
		/// Gets the patient's birthday in a format according to Anlage 2.0 Vdt 3.1 440/6010/6012.
		/// </summary>
		/// <param name="patient">
		/// The patient.
		/// </param>
		/// <returns>
		/// The <see cref="string" />.
		/// </returns>
		private string GetBirthday(Patient patient)
		{
			// The short format is produced only when the birth year is known.
			return (patient?.Birthday?.Year != null)
				? patient.Birthday.AsString(PartialDateFormat.Number)
				: default;
		}

		/// <summary>
		/// Gets the patient's birthday in a format according to Anlage 2.0 Vdt 3.1 6548/6549.
		/// </summary>
		/// <param name="patient">
		/// The patient.
		/// </param>
		/// <returns>
		/// The <see cref="string" />.
		/// </returns>
		private string GetBirthdayLong(Patient patient)
		{
			if (patient?.Birthday?.Year == null)
			{
				return default;
			}

			// A missing day or month is printed as "00". For example, a year-only birthday of 1980
			// gives "00.00.1980".
			string day = patient.Birthday.Day.GetValueOrDefault().ToString("00");
			string month = patient.Birthday.Month.GetValueOrDefault().ToString("00");
			string year = patient.Birthday.Year.Value.ToString("0000");

			return $"{day}.{month}.{year}";
		}

		/// <summary>
		/// Gets the patient's insurance end date in a format according to Anlage 2.0 Vdt 3.1 250/6015.
		/// </summary>
		/// <param name="patient">
		/// The patient.
		/// </param>
		/// <returns>
		/// The <see cref="string" />.
		/// </returns>
		private string GetInsuranceEndDate(Patient patient)
		{
			// For example, month 3 and year 2025 give "03/25". With only a year, the result is
			// "25"; with only a month, "03/". With neither, the result is an empty string.
			var month = patient?.InsuranceEndMonth != null
				? patient?.InsuranceEndMonth?.ToString("00") + "/"
				: default;

			var year = patient?.InsuranceEndYear != null
				? (patient.InsuranceEndYear % 100)?.ToString("00")
				: default;

			return month + year;
		}

		/// <summary>
		/// Gets the patient's status in a format according to Anlage 2.0 Vdt 3.1 -/6012/6010/6019.
		/// </summary>
		/// <param name="patient">
		/// The patient.
		/// </param>
		/// <returns>
		/// The <see cref="string" />.
		/// </returns>
		private string GetStatus(Patient patient)
		{
			// The status is the insurance type number followed by three two-digit codes, Bpg, Dmp
			// and Asv. For example, 1, 0, 4 and 0 give "1000400". The 7-character cap assumes the
			// first part is one digit.
			return patient == null ? default : $"{(int)patient.InsuranceType}{(int)patient.Bpg:00}{(int)patient.Dmp:00}{(int)patient.Asv:00}";
		}

		#endregion Methods private
	}
}
