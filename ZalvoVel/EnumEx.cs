using System;
using System.Collections.Generic;
using System.Linq;
using ZalvoVel.Extensions;

namespace ZalvoVel
{
    /// <summary>
    /// Enum value lists and lookups by Description text.
    /// </summary>
    public static class EnumEx
    {
        public static T[] GetValues<T>() where T : struct, Enum
        {
            return Enum.GetValues<T>();
        }

        /// <summary>
        /// Every value with its Description text, in declaration order.
        /// </summary>
        public static Dictionary<T, string> GetDescriptionLookup<T>() where T : struct, Enum
        {
            return GetValues<T>().Distinct().ToDictionary(value => value, value => value.GetDescription());
        }

        /// <summary>
        /// The value whose Description text (or name) equals description, ignoring case; null when
        /// none does.
        /// </summary>
        public static T? FindValueByDescription<T>(string description) where T : struct, Enum
        {
            foreach (T value in GetValues<T>())
            {
                if (string.Equals(value.GetDescription(), description, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return null;
        }
    }
}
