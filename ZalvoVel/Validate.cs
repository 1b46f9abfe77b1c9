using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalvoVel
{
    /// <summary>
    /// Format checks of single texts. Every check fails for null or an empty text.
    /// </summary>
    public static class Validate
    {
        private static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled);
        private static readonly Regex PhoneRegex = new Regex(@"^\+?[0-9 ()/\-]*[0-9][0-9 ()/\-]*$", RegexOptions.Compiled);

        public static bool AlphaNumeric(string value)
        {
            return !string.IsNullOrEmpty(value) && value.All(char.IsLetterOrDigit);
        }

        public static bool AlphaNumericOrWhiteSpace(string value)
        {
            return !string.IsNullOrEmpty(value) && value.All(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c));
        }

        public static bool OnlyDigits(string value)
        {
            return !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9');
        }

        public static bool EmailAddress(string value)
        {
            return !string.IsNullOrEmpty(value) && EmailRegex.IsMatch(value);
        }

        /// <summary>
        /// An e-mail address the account server accepts: valid and made of ASCII characters only
        /// (no umlauts such as ä, ö, ü or ß).
        /// </summary>
        public static bool DalverexEmailUmlautRestriction(string value)
        {
            return EmailAddress(value) && value.All(c => c < 128);
        }

        /// <summary>
        /// An absolute http or https address.
        /// </summary>
        public static bool Url(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// Digits with an optional leading +, and blanks, brackets, slashes or hyphens between them.
        /// </summary>
        public static bool PhoneNumber(string value)
        {
            return !string.IsNullOrEmpty(value) && PhoneRegex.IsMatch(value);
        }
    }

    /// <summary>
    /// Checks of values that may also be missing.
    /// </summary>
    public static class DataValidation
    {
        /// <summary>
        /// True for a valid http(s) address; false for null or an invalid one.
        /// </summary>
        public static bool Url(string value)
        {
            return Validate.Url(value);
        }
    }
}
