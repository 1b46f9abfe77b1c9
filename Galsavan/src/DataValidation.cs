using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.Mathematics;
using ZalvoVel.UI;

namespace Galsavan
{
	/// <summary>
	/// Contains all data validation methods.
	/// </summary>
	public static class DataValidation
	{
		#region General

		/// <summary>
		/// Validates that the given <paramref name="obj"/> is not null.
		/// </summary>
		public static bool Mandatory<T>(T obj)
		{
			// Only a null reference fails; value types always pass, and an empty string counts as
			// present here.
			return obj != null;
		}

		/// <summary>
		/// Validates that the given <paramref name="str"/> is not null or empty.
		/// </summary>
		public static bool Mandatory(string str)
		{
			// Null and empty both fail, unlike the generic overload where an empty string passes.
			return !str.IsNullOrEmpty();
		}

		/// <summary>
		/// Validates whether the given <see cref="string"/> has no duplicates in the <see cref="IEnumerable{T}"/> of <see cref="string"/>.
		/// </summary>
		public static bool NoDuplicate(string str, IEnumerable<string> entries, bool excludeNull = false, bool excludeEmpty = false)
		{
			// Returns true when str is absent from the filtered entries. With excludeNull set, a
			// null str never matches, so a null value is never reported as a duplicate.
			return !entries
				.Where(entry => !excludeNull || entry != null)
				.Where(entry => !excludeEmpty || entry != string.Empty)
				.Contains(str);
		}

		#endregion

		#region Character validations

		/// <summary>
		/// Validates that the <see cref="string"/> only contains <b>alpha-numerical</b> characters.
		/// </summary>
		public static bool AlphaNumeric(string str)
		{
			return ValidateResult(str, Validate.AlphaNumeric(str));
		}

		/// <summary>
		/// Validates that the <see cref="string"/> only contains <b>alpha-numerical</b> characters or whitespaces.
		/// </summary>
		public static bool AlphaNumericOrWhiteSpace(string str)
		{
			return ValidateResult(str, Validate.AlphaNumericOrWhiteSpace(str));
		}

		/// <summary>
		/// Validates that the <see cref="string"/> only contains <b>alpha-numerical</b> characters.
		/// </summary>
		public static bool UserName(string str)
		{
			return AlphaNumeric(str);
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>email address</b>.
		/// </summary>
		public static bool EmailAddress(string str)
		{
			return ValidateResult(str, Validate.EmailAddress(str));
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>email address</b>.
		/// </summary>
		public static bool DalverexEmailUmlautRestriction(string str)
		{
			return ValidateResult(str, Validate.DalverexEmailUmlautRestriction(str));
		}

		public static bool VidalEmailUmlautRestriction(string str)
		{
			return DalverexEmailUmlautRestriction(str);
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>url address</b>.
		/// </summary>
		public static bool Url(string str)
		{
			return ValidateResult(str, Validate.Url(str));
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>phone number</b>.
		/// </summary>
		public static bool PhoneNumber(string str)
		{
			return ValidateResult(str, Validate.PhoneNumber(str));
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>zip code</b>.
		/// </summary>
		public static bool ZipCode(string str)
		{
			// Null or empty passes through ValidateResult; otherwise exactly five digits, e.g.
			// "01067" passes and "1067" fails.
			return ValidateResult(str, str?.Length == 5 && Validate.OnlyDigits(str));
		}

		#endregion

		#region health care professional validations

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german lanr</b>.
		/// </summary>
		public static bool Lanr(string str)
		{
			return ValidateResult(str, str?.Length <= 9);
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german bsnr</b>.
		/// </summary>
		public static bool Bsnr(string str)
		{
			return ValidateResult(str, str?.Length <= 9);
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german federal standort nummer (SNR)</b>.
		/// </summary>
		public static bool Standortnummer(string str)
		{
			// Nine digits, starting "77", seventh digit '0', last two digits 00 to 16; e.g.
			// "771234016" passes, "771234017" fails.
			return ValidateResult(str,
				str?.Length == 9
				&& str.StartsWith("77")
				&& Validate.OnlyDigits(str)
				&& str[6] == '0'
				&& int.TryParse(str.Substring(7, 2), out int standortCode) && standortCode >= 0 && standortCode <= 16);
		}

		#endregion

		#region Insurance validations

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german insurance id (versichertennummer)</b>.
		/// </summary>
		public static bool InsuranceID(string str)
		{
			return ValidateResult(str,
				str?.Length <= 12
				&& Validate.AlphaNumeric(str));
		}

		/// <summary>
		/// Validates the length of <see cref="string"/> as <b>german insurance id length (must be 10 without prefix)</b>.
		/// </summary>
		public static bool InsuranceIDLength(string str)
		{
			// Unlike most checks here, null returns false instead of passing.
			return str?.Length == 10;
		}

		/// <summary>
		/// Validates the given Case-sensitive <see cref="string"/> as <b>german insurance id first character (must be 1 prefix) without prefix</b>.
		/// </summary>
		public static bool InsuranceIDFirstCharacter(string str)
		{
			// Throws on null or empty input; callers must check the length first.
			return Char.IsLetter(str[0]);
		}
		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german insurance id numeric part (rest of 9 characters of string must be numeric) </b>.
		/// </summary>
		public static bool InsuranceIDNumericPart(string str)
		{
			// Any string parsing as a long passes, including a sign or a value longer than nine
			// digits.
			return long.TryParse(str, out long i);
		}
		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german insurance id check digit without prefix</b>.
		/// </summary>
		public static bool InsuranceIDCheckDigit(string str)
		{
			// Uppercase letter, eight digits, one check digit; lowercase letters or any other
			// length return false.
			Regex r = new Regex("^([A-Z]{1})([0-9]{8})([0-9]{1})$");
			Match match = r.Match(str);

			if (match.Success)
			{
				// The letter becomes its two-digit alphabet position ('A' = 01, 'Z' = 26),
				// followed by the eight digits, giving ten digits in total.
				string rest = string.Format("{0:00}{1}",
					(int)match.Groups[0].Value[0] - 64,
					match.Groups[2].Value);

				int sum = 0;
				// Digits at odd positions are doubled and reduced by 9 when above 9, e.g. 7 -> 14
				// -> 5.
				for (int i = 0; i < 10; i++)
				{
					int number = rest[i] - '0';
					if (i % 2 == 1)
					{
						number *= 2;
					}

					if (number > 9)
					{
						number -= 9;
					}

					sum += number;
				}
				// The check digit must equal the sum modulo 10.
				return sum % 10 == match.Groups[3].Value[0] - '0';
			}
			return false;
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german iknr</b>.
		/// </summary>
		public static bool Iknr(string str)
		{
			return ValidateResult(str,
				str?.Length <= 9
				&& Validate.OnlyDigits(str));
		}

		/// <summary>
		/// Validates the given <see cref="PatientInsuranceType"/> as <b>german insurance type (versichertenart)</b>.
		/// </summary>
		public static bool InsuranceType(PatientInsuranceType insuranceType)
		{
			return insuranceType.EqualsAny(
				PatientInsuranceType.Member,
				PatientInsuranceType.Family,
				PatientInsuranceType.Pensioner);
		}

		/// <summary>
		/// Validates the given <see cref="PatientInsuranceType"/> as <b>german insurance provider (kostentraeger)</b>.
		/// </summary>
		public static bool InsuranceProvider(PatientInsuranceProvider insuranceProvider)
		{
			return insuranceProvider.EqualsAny(
				PatientInsuranceProvider.NationalHealthInsurance,
				PatientInsuranceProvider.PrivateHealthInsurance,
				PatientInsuranceProvider.ProfessionalAssociation,
				PatientInsuranceProvider.SelfPayor,
				PatientInsuranceProvider.OtherPayor,
				PatientInsuranceProvider.AccidentPayor);
		}

		/// <summary>
		/// Validates the given <see cref="PatientInsuranceType"/> as <b>german practitioner identifier type</b>.
		/// </summary>
		public static bool PractitionerIssuingIdentifierTyp(GalsavanData.Ti.Enums.TiPractitionerIdentifierType practitionerIssuingIdentifierTyp)
		{
			return practitionerIssuingIdentifierTyp.EqualsAny(
				GalsavanData.Ti.Enums.TiPractitionerIdentifierType.Lanr,
				GalsavanData.Ti.Enums.TiPractitionerIdentifierType.Zanr);
		}

		public static bool OrganizationIdentifierTyp(GalsavanData.Ti.Enums.TiOrganizationIdentifierType organizationIdentifierTyp)
		{
			return organizationIdentifierTyp.EqualsAny(
				GalsavanData.Ti.Enums.TiOrganizationIdentifierType.Bsnr,
				GalsavanData.Ti.Enums.TiOrganizationIdentifierType.Standortnummer);
		}

		public static bool IdentifierType(ValbeRia.Fhir.Entities.R4.GalsavanIdentifierType identifierType)
		{
			return Enum.IsDefined(typeof(ValbeRia.Fhir.Entities.R4.GalsavanIdentifierType), identifierType);
		}

		#endregion

		#region Code validations

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german wop code</b>.
		/// </summary>
		public static bool Wop(string str)
		{
			return ValidateResult(str,
				str?.Length == 2
				&& Validate.OnlyDigits(str));
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>german pzn code</b>.
		/// </summary>
		public static bool Pzn(string str)
		{
			return ValidateResult(str,
				(str?.Length == 7 || str?.Length == 8)
				&& Validate.OnlyDigits(str));
		}

		#endregion

		#region Person validations

		/// <summary>
		/// Validates whether the given <paramref name="str"/> matches the password requirements :<br/>
		/// Minimum 6 characters ;<br/>
		/// Maximum 20 characters ;<br/>
		/// At least one uppercase letter ;<br/>
		/// At least one lowercase letter ;<br/>
		/// At least one number ;<br/>
		/// At least one special character who is not a whitespace ;<br/>
		/// </summary>
		public static bool Password(string str)
		{
			// An empty password counts as valid; a required password must be enforced through
			// Mandatory.
			if (str == null || str.IsNullOrEmpty())
			{
				return true;
			}
			else if (str.Length < 6)
			{
				return false;
			}
			else if (str.Length > 20)
			{
				return false;
			}
			else if (!str.Any((char c) => char.IsUpper(c)))
			{
				return false;
			}
			else if (!str.Any((char c) => char.IsLower(c)))
			{
				return false;
			}
			else if (!str.Any((char c) => char.IsDigit(c)))
			{
				return false;
			}
			else if (!str.Any((char c) => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)))
			{
				return false;
			}

			return true;
		}

		#endregion

		#region Medication validations

		/// <summary>
		/// Validates the given <see cref="string"/> as Search Product.
		/// </summary>
		public static bool SearchProducts(string str, bool hasSearchTags)
		{
			if (!hasSearchTags && !str.IsNullOrWhiteSpace())
			{
				// At least one space-separated term must have three or more characters, e.g. "as
				// pirin" passes and "as pi" fails.
				return str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Length >= 3);
			}

			return true;
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as Search Digas.
		/// </summary>
		public static bool SearchDigas(string str, bool hasSearchTags)
		{
			return hasSearchTags || str.IsNullOrWhiteSpace() || str?.Length >= 3;
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as Search HMV.
		/// </summary>
		public static bool SearchHmvs(string str)
		{
			if (!str.IsNullOrWhiteSpace())
			{
				return str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Length >= 3);
			}

			return true;
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as Search ATC.
		/// </summary>
		public static bool SearchAtc(string str)
		{
			if (!str.IsNullOrWhiteSpace())
			{
				// Short terms still pass when they match an ATC code exactly, ignoring case.
				return str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Length >= 3
					|| DataLookup.AtcCatalogFlat.Any(entry => entry.Code.Equals(s, StringComparison.OrdinalIgnoreCase)));
			}

			return true;
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as Search ICD.
		/// </summary>
		public static bool SearchIcd(string str)
		{
			if (!str.IsNullOrWhiteSpace())
			{
				// Short terms still pass when they match an ICD code exactly, ignoring case.
				return str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Length >= 3
					|| DataLookup.IcdCatalogFlat.Any(entry => entry.Code.Equals(s, StringComparison.OrdinalIgnoreCase)));
			}

			return true;
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as Search Molecules.
		/// </summary>
		public static bool SearchMolecules(string str, bool checkSingleSearchTerm)
		{
			// With checkSingleSearchTerm set, any space in the input fails, even trailing spaces
			// that Trim removes for the length check.
			return str.IsNullOrWhiteSpace()
				|| str.Trim().Length >= 3 && (!checkSingleSearchTerm || !str.Contains(" "));
		}

		#endregion

		#region String validations

		/// <summary>
		/// Validates the <see cref="string"/> for bundle IDs.
		/// </summary>
		public static bool BundleId(string str)
		{
			return ValidateResult(str,
				str?.Length <= 64
				&& str.All(c => c == '-' || c == '.' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')));
		}

		/// <summary>
		/// Validates the Date is today or in the future.
		/// </summary>
		public static bool DateIsFuture(DateTime? date)
		{
			return DateIsFuture(date, DateTime.Today);
		}

		/// <summary>
		/// Validates the Date is today or in the future relative to a specific date.
		/// </summary>
		public static bool DateIsFuture(DateTime? date, DateTime today)
		{
			if (date.HasValue)
			{
				// Only the date part is compared, so any time on today passes.
				return date?.Date >= today;
			}

			return true;
		}

		/// <summary>
		/// Validates the Date is today or in the past.
		/// </summary>
		public static bool DateIsPast(DateTime? date)
		{
			return DateIsPast(date, DateTime.Today);
		}

		/// <summary>
		/// Validates the Date is today or in the past relative to a specific date.
		/// </summary>
		public static bool DateIsPast(DateTime? date, DateTime today)
		{
			if (date.HasValue)
			{
				return date?.Date <= today;
			}

			return true;
		}

		/// <summary>
		/// Validates both values are set or both are null.
		/// </summary>
		public static bool DateHasYearMonth(int? year, int? month)
		{
			// Passes when both are set or both are null; one without the other fails.
			return year.HasValue == month.HasValue;
		}

		/// <summary>
		/// Validates whether the DateTime range is valid.
		/// </summary>
		public static bool DateTimeRange(DateTime? from, DateTime? to, bool allowSameValues)
		{
			if (from.HasValue && to.HasValue)
			{
				if (!allowSameValues)
				{
					return to > from;
				}
				else
				{
					return to >= from;
				}
			}

			return true;
		}

		/// <summary>
		/// Validates an DateTime is the given DateTime Range.
		/// </summary>
		public static bool DateTimeInRange(DateTime date, DateTime? from, DateTime? to)
		{
			// A missing bound is treated as open, so a null from or to never excludes the date.
			DateTime fromDate = from ?? DateTime.MinValue;
			DateTime toDate = to ?? DateTime.MaxValue;
			Range<DateTime> fromTo = new Range<DateTime>(fromDate, toDate);

			return fromTo.IsInside(date);
		}

		/// <summary>
		/// Validates whether two DateTime range intersects (with other DateTime range collection).
		/// </summary>
		public static bool DateTimeRangeIntersectsNone(DateTime? from, DateTime? to, IEnumerable<Range<DateTime>> ranges)
		{
			DateTime fromDate = from ?? DateTime.MinValue;
			DateTime toDate = to ?? DateTime.MaxValue;
			Range<DateTime> fromTo = new Range<DateTime>(fromDate, toDate);

			// Returns true when the range overlaps none of the given ranges; an empty collection
			// always passes.
			return ranges.None(range => range.IntersectsWith(fromTo));
		}

		#endregion

		#region Documents validations
		/// <summary>
		/// Validates the given <see cref="string"/> as <b>Prescription Document Birthday</b>.
		/// </summary>
		public static bool PrescriptionDocumentBirthday(string str, int maxLength = 8, int yearLength = 2)
		{
			// Day and month are read from fixed positions 0-1 and 3-4 and the year from position
			// 6; the separators are not checked. Day 00 and month 00 are accepted.
			return ValidateResult(str,
				str?.Length == maxLength
				&& str.Left(2).ToInt32OrNull() is int day
				&& (day >= 00 && day <= 31)
				&& str.Substring(3, 2).ToInt32OrNull() is int month
				&& (month >= 00 && month <= 12)
				&& str.Substring(6, yearLength).ToInt32OrNull() is int year);
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>Prescription Document Insurance End Date</b>.
		/// </summary>

		public static bool PrescriptionDocumentInsuranceEndDate(string str)
		{
			// Expects "MM/YY" with a two-digit year in the 2000s; the date must not be before the
			// current month.
			return ValidateResult(str,
				str?.Length == 5
				&& str[2] == '/'
				&& str.Left(2).ToInt32OrNull() is int left
				&& (left >= 01 && left <= 12)
				&& str.Substring(3, 2).ToInt32OrNull() is int right
				&& new DateTime(right + 2000, left, 1) >= DateTime.Now.GetPart(DateTimePart.Month));
		}

		/// <summary>
		/// Validates the given <see cref="string"/> as <b>Prescription Document Status</b>.
		/// </summary>
		public static bool PrescriptionDocumentStatus(string str)
		{
			// A malformed or unknown status passes; the discharge-management check on the last two
			// digits applies only when release management is enabled on the selected or default
			// business unit.
			return ValidateResult(str,
				str?.Length != 7
				|| !Validate.OnlyDigits(str)
				|| str.Left(1) == "0"
				|| !Enum.IsDefined(typeof(PatientInsuranceType), str.Left(1).ToInt32OrDefault())
				|| !Enum.IsDefined(typeof(PatientBpg), str.Substring(1, 2).ToInt32OrDefault())
				|| !Enum.IsDefined(typeof(PatientDmp), str.Substring(3, 2).ToInt32OrDefault())
				|| !Enum.IsDefined(typeof(PatientAsv), str.Substring(5, 2).ToInt32OrDefault())
				|| !(Singletons.Session.Current.User?.SelectedBusinessUnit?.EnableReleaseManagement ?? false)
				&& !(Singletons.Session.DefaultBusinessUnit?.EnableReleaseManagement ?? false)
				? true
				: ((PatientAsv)str.Substring(5, 2).ToInt32OrDefault()).EqualsAny(PatientAsv.DischargeManagement, PatientAsv.DischargeManagementSubstitutePrescription));
		}
		#endregion


		/// <summary>
		/// Returns false when obj appears among its own ancestors, which would make the chain a
		/// cycle.
		/// </summary>
		public static bool ParentInChild<T>(T obj, Func<T, T> parentSelector, Func<T, T, bool> comparer)
		{
			// Navigate to the top parent
			T parent = parentSelector(obj);
			// Loops forever if the parent chain has a cycle that does not include obj.
			while (parent != null)
			{
				// Compares self
				if (comparer(parent, obj))
				{
					return false;
				}

				// Selects the next parent
				parent = parentSelector(parent);
			}

			return true;
		}

		/// <summary>
		/// Checks if the directory exists and is writable
		/// </summary>
		public static bool EPrescriptionsStoragePath(string path)
		{
			try
			{
				// Check if directory exits
				if (!Directory.Exists(path))
				{
					return false;
				}

				// Checking if a file can be created
				string tempFilePath = Path.Combine(path, "tempfile.txt");
				// An actual write proves permission; any exception, including an invalid path,
				// yields false.
				File.WriteAllText(tempFilePath, "test");
				File.Delete(tempFilePath);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns <b>true</b> when the source is null,
		/// when the source is an empty string
		/// or when <b>valid</b> is true.
		/// </summary>
		private static bool ValidateResult<TValue>(TValue value, bool valid)
		{
			// Null and empty inputs always pass, so mandatory fields must be checked separately.
			if (value == null)
			{
				return true;
			}

			if (value is string s && s.IsNullOrEmpty())
			{
				return true;
			}

			return valid;
		}
	}
}
