using System;
using System.Runtime.CompilerServices;

namespace ZalvoVel
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class Check
    {
        public static void ArgumentNull(object value, [CallerArgumentExpression(nameof(value))] string name = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Further argument checks.
        /// </summary>
        public static class ArgumentEx
        {
            public static void StringNotEmpty(string value, [CallerArgumentExpression(nameof(value))] string name = null)
            {
                if (value != null && value.Length == 0)
                {
                    throw new ArgumentException("The text must not be empty.", name);
                }
            }
        }
    }
}
