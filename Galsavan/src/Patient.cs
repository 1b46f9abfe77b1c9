/*
 * Holds one patient's personal, address, insurance and clinical data as an Entity with
 * change-notifying properties, and derives the read-only display strings the UI shows. Most
 * display getters fall back to "-" when the value is null, empty or None, and some turn values
 * into German labels or use a decimal comma. Setters of InsuranceProvider, InsuranceType, Bpg, Dmp
 * and Asv also raise notifications for the computed ShouldShowAlternativeIknr or Status. The copy
 * constructor duplicates a patient field by field, Wellform normalizes text fields in place, and
 * ClearBundle hands off to the main window's patient model.
 */
namespace Galsavan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ZalvoVel;
    using ZalvoVel.Extensions;
    using ZalvoVel.Mathematics;
    using ZalvoVel.Text;
    using ValbeRia.Data;
    using ValbeRia.Entities;
    using ValbeRia.Fhir.Entities.R4;

    public sealed class Patient : Entity
    {
        private string _Identifier;
        private string _FirstName;
        private string _LastName;
        private PartialDate _Birthday;
        private PatientGender _Gender;
        private string _Street;
        private string _AddressSuffix;
        private string _CountryCode;
        private string _ZipCode;
        private string _City;
        private string _Title;
        private string _PrefixWord;
        private string _NameSuffix;
        private string _InsuranceID;
        private int? _InsuranceEndYear;
        private int? _InsuranceEndMonth;
        private bool? _PatientPayment;
        private string _Iknr;
        private string _AlternativeIknr;
        private string _Wop;
        private PatientInsuranceProvider _InsuranceProvider;
        private PatientInsuranceType _InsuranceType;
        private PatientBpg _Bpg;
        private PatientDmp _Dmp;
        private PatientAsv _Asv;
        private decimal? _Weight;
        private decimal? _Height;
        private decimal? _Creatinine;
        private bool? _BreastFeeding;
        private bool? _Pregnant;
        private string[] _IcdCodes;
        private string _CustomText;
        private string[] _Allergies;
        private bool _PatientWithoutIknr;
        private string _HaevgContractId;
        private string _InsuranceCompanyName;
        private GalsavanIdentifierType _IdentifierType;

        public string Identifier { get => _Identifier; set => Set(ref _Identifier, value); }

        public string FirstName { get => _FirstName; set => Set(ref _FirstName, value); }

        public string LastName { get => _LastName; set => Set(ref _LastName, value); }

        public PartialDate Birthday { get => _Birthday; set => Set(ref _Birthday, value); }

        public PatientGender Gender { get => _Gender; set => Set(ref _Gender, value); }

        public string Street { get => _Street; set => Set(ref _Street, value); }

        public string AddressSuffix { get => _AddressSuffix; set => Set(ref _AddressSuffix, value); }

        public string CountryCode { get => _CountryCode; set => Set(ref _CountryCode, value); }

        public string ZipCode { get => _ZipCode; set => Set(ref _ZipCode, value); }

        public string City { get => _City; set => Set(ref _City, value); }

        public string Title { get => _Title; set => Set(ref _Title, value); }

        public string PrefixWord { get => _PrefixWord; set => Set(ref _PrefixWord, value); }

        public string NameSuffix { get => _NameSuffix; set => Set(ref _NameSuffix, value); }

        public string InsuranceID { get => _InsuranceID; set => Set(ref _InsuranceID, value); }

        public int? InsuranceEndYear { get => _InsuranceEndYear; set => Set(ref _InsuranceEndYear, value); }

        public int? InsuranceEndMonth { get => _InsuranceEndMonth; set => Set(ref _InsuranceEndMonth, value); }

        public bool? PatientPayment { get => _PatientPayment; set => Set(ref _PatientPayment, value); }

        public string Iknr { get => _Iknr; set => Set(ref _Iknr, value); }

        public string AlternativeIknr { get => _AlternativeIknr; set => Set(ref _AlternativeIknr, value); }

        public string Wop { get => _Wop; set => Set(ref _Wop, value); }

        public PatientInsuranceProvider InsuranceProvider
        {
            get => _InsuranceProvider;
            set
            {
                Set(ref _InsuranceProvider, value);
                // ShouldShowAlternativeIknr is computed from InsuranceProvider and has no backing
                // field, so bindings to it are told here to re-read it.
                RaisePropertyChanged(nameof(ShouldShowAlternativeIknr));
            }
        }

        public PatientInsuranceType InsuranceType
        {
            get => _InsuranceType;
            set
            {
                Set(ref _InsuranceType, value);
                // Status is built from InsuranceType, Bpg, Dmp and Asv, so each of their setters
                // raises its notification by name.
                RaisePropertyChanged(nameof(Status));
            }
        }

        public string InsuranceCompanyName { get => _InsuranceCompanyName; set => Set(ref _InsuranceCompanyName, value); }

        public PatientBpg Bpg
        {
            get => _Bpg;
            set
            {
                Set(ref _Bpg, value);
                RaisePropertyChanged(nameof(Status));
            }
        }

        public PatientDmp Dmp
        {
            get => _Dmp;
            set
            {
                Set(ref _Dmp, value);
                RaisePropertyChanged(nameof(Status));
            }
        }

        public PatientAsv Asv
        {
            get => _Asv;
            set
            {
                Set(ref _Asv, value);
                RaisePropertyChanged(nameof(Status));
            }
        }

        public decimal? Weight { get => _Weight; set => Set(ref _Weight, value); }

        public decimal? Height { get => _Height; set => Set(ref _Height, value); }

        public decimal? Creatinine { get => _Creatinine; set => Set(ref _Creatinine, value); }

        public bool? BreastFeeding { get => _BreastFeeding; set => Set(ref _BreastFeeding, value); }

        public bool? Pregnant { get => _Pregnant; set => Set(ref _Pregnant, value); }

        public string[] IcdCodes { get => _IcdCodes; set => Set(ref _IcdCodes, value); }

        public string CustomText { get => _CustomText; set => Set(ref _CustomText, value); }

        public string[] Allergies { get => _Allergies; set => Set(ref _Allergies, value); }

        public bool PatientWithoutIknr { get => _PatientWithoutIknr; set => Set(ref _PatientWithoutIknr, value); }

        public string MenuDisplayString
        {
            get
            {
                // Trim drops the space left when either name part is null, e.g. LastName "Meier"
                // with no first name gives "Meier" rather than "Meier ".
                var displayString = $"{LastName} {FirstName}".Trim();

                // Both None and Unknown are left out here, so the menu text only names a gender
                // that is known.
                if (Gender != PatientGender.None && Gender != PatientGender.Unknown)
                {
                    displayString += $", {Gender.GetDescription()}";
                }

                // The pattern binds the nullable date and requires a year above 1, so no age is
                // appended when AsDate yields null or a year of 1 or less.
                if (Birthday.AsDate() is var birthday && birthday?.Year > 1)
                {
                    displayString += $", {birthday.Value.CalculateAgeFromBirthday()}";
                }

                return displayString;
            }
        }

        public string NameDisplayString
        {
            get
            {
                var displayString = default(string);

                // Each step appends one part and trims, so null or empty parts leave no extra
                // spaces: Title "Dr.", FirstName "Anna", LastName "Meier" and the rest null give
                // "Dr. Anna Meier".
                foreach (var name in new[] { Title, FirstName, NameSuffix, PrefixWord, LastName })
                {
                    displayString = $"{displayString} {name}".Trim();
                }

                // Unlike MenuDisplayString, only None is skipped, so an Unknown gender is still
                // appended as its description.
                if (Gender != PatientGender.None)
                {
                    displayString += $", {Gender.GetDescription()}";
                }

                // The format follows how much of the partial date is known: day and month give
                // dd.MM.yyyy, month alone gives MM/yyyy, and a year without a month is shown as
                // the bare number; with no year nothing is appended.
                if (Birthday.Year!=null)
                {
                    if(Birthday.Month != null && Birthday.Day != null)
                    {
                        displayString += $", {Birthday.AsDate()?.ToStringInvariant("dd.MM.yyyy")}";
                    }
                    else if(Birthday.Month != null)
                    {
                        displayString += $", {Birthday.AsDate()?.ToStringInvariant("MM/yyyy")}";
                    }
                    else
                    {
                        displayString += $", {Birthday.Year}";
                    }
                }

                return displayString;
            }
        }

        public string AddressLine1DisplayString
        {
            get
            {
                return Street;
            }
        }

        public string AddressLine2DisplayString
        {
            get
            {
                var displayString = default(string);

                // Country code, zip code and city are joined with single spaces in that order,
                // with the gaps of null parts trimmed away.
                foreach (var name in new[] { CountryCode, ZipCode, City})
                {
                    displayString = $"{displayString} {name}".Trim();
                }
                return displayString;
            }
        }

        public string InsuranceDisplayString
        {
            get
            {
                // With an ID and an end date the result is "ID (bis MM/YYYY)", with only one of
                // them just that part, and with neither "-".
                if (InsuranceID != null)
                {
                    if (InsuranceEndDisplayString != null)
                    {
                        return $"{InsuranceID} (bis {InsuranceEndDisplayString})";
                    }

                    return InsuranceID;
                }

                if (InsuranceEndDisplayString != null)
                {
                    return $"bis {InsuranceEndDisplayString}";
                }

                return "-";
            }
        }

        public string InsuranceEndDisplayString
        {
            get
            {
                // Both month and year are needed; month 3 is padded to "03" before the slash and
                // the year, while a missing part yields null so InsuranceDisplayString can leave
                // the end out.
                if (!InsuranceEndMonth.HasValue || !InsuranceEndYear.HasValue)
                {
                    return null;
                }

                return $"{InsuranceEndMonth:00}/{InsuranceEndYear}";
            }
        }

        public string PatientPaymentDisplayString
        {
            get
            {
                // The flag is nullable, so an unanswered value shows "-" rather than being read as
                // false.
                if (PatientPayment.HasValue)
                {
                    return $"{(PatientPayment.Value ? "Zuzahlungsbefreit" : "Zuzahlungspflichtig")}";
                }

                return "-";
            }
        }

        public string IknrDisplayString
        {
            get
            {
                // Iknr and Wop are listed in that order and joined with ", "; only null is
                // skipped, so an empty string still takes a slot.
                var ikNrs = new List<string>();

                if (Iknr != null)
                {
                    ikNrs.Add(this.Iknr);
                }

                if (Wop != null)
                {
                    ikNrs.Add(this.Wop);
                }

                if (!ikNrs.Any())
                {
                    return "-";
                }

                return ikNrs.AsString(", ");
            }
        }

        public string InsuranceProviderDisplayString
        {
            get
            {
                // This and the provider, type, Bpg, Dmp and Asv getters below all show the enum's
                // description text and use "-" for None.
                if (InsuranceProvider != PatientInsuranceProvider.None)
                {
                    return InsuranceProvider.GetDescription();
                }

                return "-";
            }
        }

        public string InsuranceTypeDisplayString
        {
            get
            {
                if (InsuranceType != PatientInsuranceType.None)
                {
                    return InsuranceType.GetDescription();
                }

                return "-";
            }
        }

        public string BpgDisplayString
        {
            get
            {
                if (Bpg != PatientBpg.None)
                {
                    return Bpg.GetDescription();
                }

                return "-";
            }
        }

        public string DmpDisplayString
        {
            get
            {
                if (Dmp != PatientDmp.None)
                {
                    return Dmp.GetDescription();
                }

                return "-";
            }
        }

        public string AsvDisplayString
        {
            get
            {
                if (Asv != PatientAsv.None)
                {
                    return Asv.GetDescription();
                }

                return "-";
            }
        }

        public string WeightDisplayString
        {
            get
            {
                if (Weight != null)
                {
                    // The invariant string uses a dot, which is swapped for a comma, e.g. 72.5
                    // becomes "72,5 kg"; Height and Creatinine below do the same with their own
                    // units.
                    return $"{Weight?.ToStringInvariant().Replace('.', ',')} kg";
                }

                return "-";
            }
        }

        public string HeightDisplayString
        {
            get
            {
                if (Height != null)
                {
                    return $"{Height?.ToStringInvariant().Replace('.', ',')} cm";
                }

                return "-";
            }
        }

        public string CreatinineDisplayString
        {
            get
            {
                if (Creatinine != null)
                {
                    return $"{Creatinine?.ToStringInvariant().Replace('.', ',')} mg/dl";
                }

                return "-";
            }
        }

        public string PregnancyDisplayString
        {
            get
            {
                // Each nullable flag adds a positive, a negated or no entry: BreastFeeding false
                // and Pregnant true give "nicht Stillend, Schwanger", and both null give "-".
                var displayStrings = new List<string>();

                if (BreastFeeding == true)
                {
                    displayStrings.Add("Stillend");
                }
                else if (BreastFeeding == false)
                {
                    displayStrings.Add("nicht Stillend");
                }

                if (Pregnant == true)
                {
                    displayStrings.Add("Schwanger");
                }
                else if (Pregnant == false)
                {
                    displayStrings.Add("nicht Schwanger");
                }

                if (!displayStrings.Any())
                {
                    return "-";
                }

                return displayStrings.AsString(", ");
            }
        }

        public string IcdCodesDisplayString
        {
            get
            {
                // IsNullOrEmpty covers both a null array and an empty one, so a patient from the
                // default constructor shows "-".
                if (!IcdCodes.IsNullOrEmpty())
                {
                    return IcdCodes.AsString(", ");
                }

                return "-";
            }
        }

        public string CustomTextDisplayString
        {
            get
            {
                if (CustomText != null)
                {
                    // Only null falls back to "-"; any other text, even an empty string, goes
                    // through TrimText with 100 as its limit.
                    return CustomText.TrimText(100);
                }

                return "-";
            }
        }

        public string AllergiesDisplayString
        {
            get
            {
                if (!Allergies.IsNullOrEmpty())
                {
                    return Allergies.AsString(", ");
                }

                return "-";
            }
        }

        /// <summary>
        /// Age comes from CalculateAgeFromBirthday, the same helper MenuDisplayString uses.
        /// </summary>
        public bool IsAgeUnder18
        {
            get
            {
                // A patient without a resolvable birthday counts as not under 18, so callers get
                // false rather than an error.
                if (Birthday.AsDate() is var birthday && birthday != null)
                {
                    return birthday.Value.CalculateAgeFromBirthday() < 18;
                }

                return false;
            }
        }

        public string HaevgContractId { get => _HaevgContractId; set => Set(ref _HaevgContractId, value); }
        public GalsavanIdentifierType IdentifierType { get => _IdentifierType; set => Set(ref _IdentifierType, value); }

        public string Status
        {
            // The code is InsuranceType's number unpadded (empty for None) followed by Bpg, Dmp
            // and Asv as two-digit numbers; e.g. if they cast to 1, 0, 4 and 0 the result is
            // "1000400".
            get => $"{(InsuranceType != PatientInsuranceType.None ? ((int)InsuranceType).ToString() : string.Empty)}{(int)Bpg:D2}{(int)Dmp:D2}{(int)Asv:D2}";
        }
        /// <summary>
        /// True only for the professional association and accident payor providers; IkNrForRecipe
        /// uses it to choose which IK number applies.
        /// </summary>
        public bool ShouldShowAlternativeIknr => InsuranceProvider == PatientInsuranceProvider.ProfessionalAssociation
                                                    || InsuranceProvider == PatientInsuranceProvider.AccidentPayor;
        /// <summary>
        /// The alternative number wins only when the provider calls for it and it is non-empty;
        /// otherwise Iknr is returned, even if that is null.
        /// </summary>
        public string IkNrForRecipe => ShouldShowAlternativeIknr && !string.IsNullOrEmpty(AlternativeIknr)
                                            ? AlternativeIknr : Iknr;

        public Patient()
        {
            // Defaults put every enum at None and both arrays at empty, which the display getters
            // turn into "-"; Birthday starts as a PartialDate instance, so its members can be read
            // without a null check on it.
            Birthday = new PartialDate();
            Gender = PatientGender.None;
            InsuranceProvider = PatientInsuranceProvider.None;
            InsuranceType = PatientInsuranceType.None;
            Bpg = PatientBpg.None;
            Dmp = PatientDmp.None;
            Asv = PatientAsv.None;
            IcdCodes = new string[] { };
            Allergies = new string[] { };
        }

        /// <summary>
        /// Copies every field from another patient after this() has set the defaults; the source
        /// must not be null, and because its Allergies is copied with ToArray, that array must not
        /// be null either.
        /// </summary>
        public Patient(Patient patient)
            : this()
        {
            Identifier = patient.Identifier;
            FirstName = patient.FirstName;
            LastName = patient.LastName;
            // Birthday is rebuilt through the PartialDate copy constructor instead of sharing the
            // source's instance.
            Birthday = new PartialDate(patient.Birthday);
            Gender = patient.Gender;
            Street = patient.Street;
            AddressSuffix = patient.AddressSuffix;
            CountryCode = patient.CountryCode;
            ZipCode = patient.ZipCode;
            City = patient.City;
            Title = patient.Title;
            PrefixWord = patient.PrefixWord;
            NameSuffix = patient.NameSuffix;
            InsuranceID = patient.InsuranceID;
            IdentifierType = patient.IdentifierType;
            InsuranceEndYear = patient.InsuranceEndYear;
            InsuranceEndMonth = patient.InsuranceEndMonth;
            InsuranceCompanyName = patient.InsuranceCompanyName;
            PatientPayment = patient.PatientPayment;
            Iknr = patient.Iknr;
            AlternativeIknr = patient.AlternativeIknr;
            Wop = patient.Wop;
            InsuranceProvider = patient.InsuranceProvider;
            InsuranceType = patient.InsuranceType;
            Bpg = patient.Bpg;
            Dmp = patient.Dmp;
            Asv = patient.Asv;
            Weight = patient.Weight;
            Height = patient.Height;
            Creatinine = patient.Creatinine;
            BreastFeeding = patient.BreastFeeding;
            Pregnant = patient.Pregnant;
            // IcdCodes is assigned by reference, so both patients share one array, while Allergies
            // below gets its own array via ToArray.
            IcdCodes = patient.IcdCodes;
            CustomText = patient.CustomText;
            Allergies = patient.Allergies.ToArray();
            HaevgContractId = patient.HaevgContractId;
            PatientWithoutIknr = patient.PatientWithoutIknr;
        }

        /// <summary>
        /// Removes this patient from the patient menu and deletes the bundle it came from.
        /// </summary>
        public void ClearBundle()
        {
            // The shared bundle is cleared first; the selected patient is reset only if it is this
            // patient, so clearing from another instance leaves a different selection in place.
            var patientModel = Singletons.ViewModels.MainWindow.PatientModel;
            patientModel.ClearBundle();
            if (patientModel.Patient == this)
                patientModel.Patient = null;
        }

        public void Wellform()
        {
            // Each text field is run through WellformString with true as its second argument;
            // Birthday, enums, numbers, flags, IcdCodes, InsuranceCompanyName and HaevgContractId
            // are not touched.
            Identifier = WellformString(Identifier, true);
            FirstName = WellformString(FirstName, true);
            LastName = WellformString(LastName, true);
            Street = WellformString(Street, true);
            AddressSuffix = WellformString(AddressSuffix, true);
            CountryCode = WellformString(CountryCode, true);
            ZipCode = WellformString(ZipCode, true);
            City = WellformString(City, true);
            Title = WellformString(Title, true);
            PrefixWord = WellformString(PrefixWord, true);
            NameSuffix = WellformString(NameSuffix, true);
            // The null-conditional keeps a null result null; otherwise the insurance ID is
            // upper-cased, e.g. "a123" becomes "A123".
            InsuranceID = WellformString(InsuranceID, true)?.ToUpper();
            Iknr = WellformString(Iknr, true);
            AlternativeIknr = WellformString(AlternativeIknr, true);
            Wop = WellformString(Wop, true);
            CustomText = WellformString(CustomText, true);
            // Allergies goes through the array variant, whose result replaces the whole array.
            Allergies = WellformStringArray(Allergies, true, null, true);
        }
    }
}
