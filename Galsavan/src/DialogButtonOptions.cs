/*
 * A [Flags] enum, so IsDefault and IsCancel can combine into value 3.
 */
using System;

namespace Galsavan
{
    [Flags]
    public enum DialogButtonOptions
    {
        None = 0,
        IsDefault = 1,
        IsCancel = 2,
    }
}
