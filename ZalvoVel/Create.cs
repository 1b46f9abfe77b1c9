using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoVel
{
    /// <summary>
    /// Text forms of a new GUID.
    /// </summary>
    public enum GuidFormat
    {
        /// <summary>32 digits separated by hyphens.</summary>
        D,
        /// <summary>32 digits without separators.</summary>
        N,
        /// <summary>Registry form in braces.</summary>
        B,
        /// <summary>"urn:uuid:" followed by the D form, as FHIR identifiers take it.</summary>
        AmpersandedRegistry
    }

    /// <summary>
    /// Creates new identifiers and random texts.
    /// </summary>
    public static class Create
    {
        public static string Guid()
        {
            return Guid(GuidFormat.D);
        }

        public static string Guid(GuidFormat format)
        {
            System.Guid guid = System.Guid.NewGuid();
            switch (format)
            {
                case GuidFormat.N:
                    return guid.ToString("N");
                case GuidFormat.B:
                    return guid.ToString("B");
                case GuidFormat.AmpersandedRegistry:
                    return "urn:uuid:" + guid.ToString("D");
                default:
                    return guid.ToString("D");
            }
        }

        /// <summary>
        /// Random text of the given length, drawn from the enabled character groups.
        /// </summary>
        public static string AlphaNumericString(int length, bool upperCase = true, bool lowerCase = true, bool digits = true)
        {
            string characters = (upperCase ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "")
                + (lowerCase ? "abcdefghijklmnopqrstuvwxyz" : "")
                + (digits ? "0123456789" : "");
            if (characters.Length == 0)
            {
                throw new ArgumentException("No character group selected.");
            }
            StringBuilder builder = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                builder.Append(characters[RandomNumberGenerator.GetInt32(characters.Length)]);
            }
            return builder.ToString();
        }
    }
}
