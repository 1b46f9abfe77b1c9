using System;
using System.Globalization;
using System.Text;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Culture-independent text forms of values, for storage and exchange.
    /// </summary>
    public static class ConvertExtensions
    {
        public static string ToStringInvariant(this decimal value, string format = null)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToStringInvariant(this double value, string format = null)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToStringInvariant(this float value, string format = null)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToStringInvariant(this bool value)
        {
            return value ? "True" : "False";
        }

        public static string ToStringInvariant(this DateTime value, string format = null)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToStringInvariant(this TimeSpan value, string format = null)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToUTF8String(this byte[] bytes)
        {
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads UTF-16 (little endian) bytes as text.
        /// </summary>
        public static string ToUnicodeString(this byte[] bytes)
        {
            return bytes == null ? null : Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// True when both arrays hold the same bytes.
        /// </summary>
        public static bool Compare(this byte[] bytes, byte[] other)
        {
            if (bytes == null || other == null)
            {
                return bytes == other;
            }
            return bytes.AsSpan().SequenceEqual(other);
        }
    }
}
