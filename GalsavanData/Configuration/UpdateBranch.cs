using System.ComponentModel;

namespace GalsavanData.Configuration
{
    /// <summary>
    /// Saved by name and parsed case-insensitively; renaming a member breaks existing files.
    /// </summary>
    public enum UpdateBranch
    {
        [Description("Release")]
        Release,
        [Description("Preview")]
        Preview,
        [Description("Pilot")]
        Pilot,
        [Description("Debug")]
        Debug
    }
}
