/*
 * Static helpers that format numbers with a comma decimal separator, parse color strings, widen
 * two-digit years and split a street from its house number. NumberToString formats through
 * FormatNumber and can then group the integer digits. ExtractHouseNumber uses the class regex to
 * cut a trailing house number off the street text.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Media;
using ZalvoVel.Extensions;

namespace ObnoNix
{
	public static class GalsavanConvert
	{
		/// <summary>
		/// Matches a trailing house number after a space, with an optional letter and an optional
		/// second part after '-' or '/', e.g. " 12a" in "Main Street 12a" or " 3-5" in "Road 3-5".
		/// </summary>
		private static readonly Regex HouseNumberRegex = new Regex(@"\ \d+[-\ ]?[a-zA-Z]?(\ ?[\-\/]\ ?\d+[-\ ]?[a-zA-Z]?)?$");



		public static String NumberToString(Object value, Boolean isCurrency = false, Boolean useNonBreakingSpace = false)
		{
			String text = FormatNumber(value, isCurrency);
			if (!useNonBreakingSpace || text == null)
				return text;

			// Groups the thousands of the integer part with non-breaking spaces, e.g. "1\u00A0234,50".
			Int32 comma = text.IndexOf(',');
			String integerPart = comma < 0 ? text : text.Substring(0, comma);
			// The lookahead adds a non-breaking space before each digit that has a multiple of
			// three digits after it, so "12345,6" becomes "12 345,6" once the decimal tail is
			// appended again.
			return Regex.Replace(integerPart, @"(?<=\d)(?=(\d{3})+$)", "\u00A0") + text.Substring(integerPart.Length);
		}

		/// <summary>
		/// Null yields null. Currency accepts int, long, float and decimal, with two fixed
		/// decimals. Plain formatting also accepts double. Any other type throws
		/// NotSupportedException.
		/// </summary>
		private static String FormatNumber(Object value, Boolean isCurrency)
		{
			if (value == null)
				return null;

			if (isCurrency)
			{
				if (value is int || value is long) return value.ToString();
				if (value is float) return ((Single)value).ToStringInvariant("0.00").Replace('.', ',');
				if (value is decimal) return ((Decimal)value).ToStringInvariant("0.00").Replace('.', ',');

				throw new NotSupportedException();
			}
			else
			{
				if (value is int || value is long) return value.ToString();
				if (value is float) return ((Single)value).ToStringInvariant().Replace('.', ',');
				if (value is double) return ((Double)value).ToStringInvariant().Replace('.', ',');
				if (value is decimal) return ((Decimal)value).ToStringInvariant("0.############################").Replace('.', ',');

				throw new NotSupportedException();
			}
		}

		public static Color StringToColor(String value)
		{
			return (Color)ColorConverter.ConvertFromString(value);
		}

		public static Brush StringToBrush(String value)
		{
			return new SolidColorBrush(StringToColor(value));
		}

		public static Int32? ToFullYear(Int32? year)
		{
			if (year == null)
				return null;

			// Two-digit years up to the last two digits of the current year go to the 2000s, and
			// other values below 100 go to the 1900s. If those digits are 30, then 25 gives 2025
			// and 45 gives 1945.
			if (year <= (DateTime.Now.Year % 100))
				return year + 2000;
			else if (year < 100)
				return year + 1900;
			else
				return year;
		}


	
		public static void ExtractHouseNumber(String streetAndMaybeHouseNumber, out String street, out String houseNumber)
		{
			if (streetAndMaybeHouseNumber == null)
			{
				street = null;
				houseNumber = null;
				return;
			}

			String houseNumberValue = null;

			Match houseNumberMatch = HouseNumberRegex.Match(streetAndMaybeHouseNumber);
			if (houseNumberMatch != null)
			{
				// Trim drops the leading space that the pattern requires, and a blank result
				// becomes null.
				houseNumberValue = houseNumberMatch.Value?.Trim().ToNullIfEmpty();
			}

			if (houseNumberValue == null)
			{
				street = streetAndMaybeHouseNumber;
				houseNumber = null;
				return;
			}

			street = streetAndMaybeHouseNumber.SubstringUntil(houseNumberValue, true).Trim();
			houseNumber = houseNumberValue;
		}
	}
}
