using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ZalvoVel.Data;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Description texts of enum values and comparisons against several values.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's [Description] text, or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            return GetAttribute<DescriptionAttribute>(value)?.Description ?? value?.ToString();
        }

        /// <summary>
        /// The value's [Description2] text (the second, alternative text), or its [Description]
        /// text when it has none.
        /// </summary>
        public static string GetDescription2(this Enum value)
        {
            return GetAttribute<Description2Attribute>(value)?.Description ?? GetDescription(value);
        }

        public static bool EqualsAny<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        public static bool EqualsNone<T>(this T value, params T[] values)
        {
            return !values.Contains(value);
        }

        internal static TAttribute GetAttribute<TAttribute>(Enum value) where TAttribute : Attribute
        {
            if (value == null)
            {
                return null;
            }
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<TAttribute>();
        }
    }
}
