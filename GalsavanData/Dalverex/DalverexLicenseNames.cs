using GalsavanData.Configuration;
using GalsavanData.Vidal.Entities;

namespace GalsavanData.Dalverex
{
    /// <summary>The older name of <see cref="VidalLicenseNames"/>.</summary>
    public static class DalverexLicenseNames
    {
        /// <summary>
        /// Forwards unchanged, so the old and new names always return the same result.
        /// </summary>
        public static string[] GetLicenseName(UserLicense license, bool singleLicense = true, bool selectedModules = false)
            => VidalLicenseNames.GetLicenseName(license, singleLicense, selectedModules);
    }
}
