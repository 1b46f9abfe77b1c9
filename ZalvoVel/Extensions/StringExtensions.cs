using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Null-tolerant string helpers. Parsing and formatting use the invariant culture.
    /// </summary>
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string ToNullIfEmpty(this string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static string ToNullIfEmptyOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// The first length characters, or the whole text when it is shorter.
        /// </summary>
        public static string Left(this string value, int length)
        {
            if (value == null || value.Length <= length)
            {
                return value;
            }
            return value.Substring(0, Math.Max(0, length));
        }

        /// <summary>
        /// Shortens the text to at most maxLength characters, ending with "…" when it was cut.
        /// </summary>
        public static string TrimText(this string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            if (maxLength <= 1)
            {
                return value.Substring(0, Math.Max(0, maxLength));
            }
            return value.Substring(0, maxLength - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Like Substring, but start and length are cut to the text instead of throwing.
        /// </summary>
        public static string SubstringSafe(this string value, int startIndex, int length)
        {
            if (value == null)
            {
                return null;
            }
            startIndex = Math.Clamp(startIndex, 0, value.Length);
            return value.Substring(startIndex, Math.Clamp(length, 0, value.Length - startIndex));
        }

        public static string Repeat(this string value, int count)
        {
            if (value == null || count <= 0)
            {
                return string.Empty;
            }
            return new StringBuilder(value.Length * count).Insert(0, value, count).ToString();
        }

        /// <summary>
        /// Splits at any line break. With removeEmptyLines, lines are trimmed and empty ones left out.
        /// </summary>
        public static string[] SplitToLines(this string value, bool removeEmptyLines = false)
        {
            if (value == null)
            {
                return new string[0];
            }
            string[] lines = value.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            return removeEmptyLines ? lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToArray() : lines;
        }

        /// <summary>
        /// The text after the first (or last) occurrence of search; the whole text when search is
        /// not found.
        /// </summary>
        public static string SubstringFrom(this string value, string search, bool lastOccurrence = false, bool includeSearchString = false)
        {
            if (value == null || string.IsNullOrEmpty(search))
            {
                return value;
            }
            int index = lastOccurrence ? value.LastIndexOf(search, StringComparison.Ordinal) : value.IndexOf(search, StringComparison.Ordinal);
            if (index < 0)
            {
                return value;
            }
            return value.Substring(includeSearchString ? index : index + search.Length);
        }

        /// <summary>
        /// The text before the first (or last) occurrence of search; the whole text when search is
        /// not found, or, with onlyOccurence, when it occurs more than once.
        /// </summary>
        public static string SubstringUntil(this string value, string search, bool lastOccurrence = false, bool includeSearchString = false, bool onlyOccurence = false)
        {
            if (value == null || string.IsNullOrEmpty(search))
            {
                return value;
            }
            int first = value.IndexOf(search, StringComparison.Ordinal);
            int last = value.LastIndexOf(search, StringComparison.Ordinal);
            if (first < 0 || (onlyOccurence && first != last))
            {
                return value;
            }
            int index = lastOccurrence ? last : first;
            return value.Substring(0, includeSearchString ? index + search.Length : index);
        }

        /// <summary>
        /// Parses the text with the exact format; null when it does not match.
        /// </summary>
        public static DateTime? ToDateTime(this string value, string format)
        {
            if (DateTime.TryParseExact(value?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
            {
                return result;
            }
            return null;
        }

        public static int ToInt32OrDefault(this string value, int defaultValue = 0)
        {
            return ToInt32OrNull(value) ?? defaultValue;
        }

        public static int? ToInt32OrNull(this string value)
        {
            if (int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// The whole text as a number; 0 when it is none.
        /// </summary>
        public static int ToInt(this string value)
        {
            return ToInt32OrDefault(value);
        }

        /// <summary>
        /// "true"/"false" (any case) or "1"/"0"; defaultValue for anything else.
        /// </summary>
        public static bool ToBooleanOrDefault(this string value, bool defaultValue = false)
        {
            string text = value?.Trim();
            if (bool.TryParse(text, out bool result))
            {
                return result;
            }
            return text == "1" ? true : text == "0" ? false : defaultValue;
        }

        /// <summary>
        /// Parses the text with the exact TimeSpan format; null when it does not match.
        /// </summary>
        public static TimeSpan? ToTimeSpan(this string value, string format)
        {
            if (TimeSpan.TryParseExact(value?.Trim(), format, CultureInfo.InvariantCulture, out TimeSpan result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Bytes in the Windows ANSI code page 1252 (Western European).
        /// </summary>
        public static byte[] ToAnsiBytes(this string value)
        {
            return value == null ? null : CodePagesEncodingProvider.Instance.GetEncoding(1252).GetBytes(value);
        }

        public static byte[] ToUTF8Bytes(this string value)
        {
            return value == null ? null : Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// UTF-16 (little endian) bytes of the text.
        /// </summary>
        public static byte[] ToUnicodeBytes(this string value)
        {
            return value == null ? null : Encoding.Unicode.GetBytes(value);
        }

        /// <summary>
        /// Trims the text and reduces every run of white space to one blank. With nullIfEmpty an
        /// empty result becomes null.
        /// </summary>
        public static string WellformString(this string value, bool nullIfEmpty)
        {
            if (value == null)
            {
                return null;
            }
            string result = Regex.Replace(value.Trim(), @"\s+", " ");
            return nullIfEmpty && result.Length == 0 ? null : result;
        }

        public static string FormatInvariant(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
