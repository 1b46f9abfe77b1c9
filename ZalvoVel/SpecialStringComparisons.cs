using System;

namespace ZalvoVel
{
    /// <summary>
    /// Named string comparisons for the program's text searches.
    /// </summary>
    public static class SpecialStringComparisons
    {
        public const StringComparison IgnoreCase = StringComparison.CurrentCultureIgnoreCase;
        public const StringComparison InvariantCultureIgnoreCase = StringComparison.InvariantCultureIgnoreCase;
        public const StringComparison OrdinalIgnoreCase = StringComparison.OrdinalIgnoreCase;
        public const StringComparison OrdinalWithDefaultIgnoreCase = StringComparison.OrdinalIgnoreCase;
        public const StringComparison EqualsInvariantIgnoreCase = StringComparison.InvariantCultureIgnoreCase;
        // E-mail addresses are compared without regard to case.
        public const StringComparison EmailAddressComparison = StringComparison.OrdinalIgnoreCase;
        // Search texts match whatever their case.
        public const StringComparison Any = StringComparison.CurrentCultureIgnoreCase;
    }
}
