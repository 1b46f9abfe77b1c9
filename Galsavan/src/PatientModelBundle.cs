using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.R4;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// Fetches and checks the bundle handed over by the practice system (PVS).
    /// </summary>
    public sealed partial class PatientModel
    {
        /// <summary>
        /// Fetches the bundle from the practice system named in the stored settings.
        /// </summary>
        public void SetBundle(string bundleId)
        {
            SetBundle(bundleId, null);
        }

        /// <summary>
        /// False, after telling the user, when the bundle names a call context that is missing or
        /// outside 1 to 12.
        /// </summary>
        private bool CheckBundleInformation()
        {
            var fhirData = BundleData?.Data as GalsavanBundlePvsGalsavan;
            if (fhirData?.Identifier == null || fhirData.FhirCallContext() != FhirStartUpContext.Unknown_None)
                return true;

            var context = fhirData.GalsavanComposition?.FhirStartUpContext;
            Dialog.Error((context.IsNullOrEmpty() ? "Der Aufrufkontext ist nicht definiert." : "Der Aufrufkontext " + context + " ist ungültig. Es dürfen nur Werte von 1 bis 12 übergeben werden.")
                + " Bitte kontaktieren Sie Ihren PVS-Hersteller oder unseren Support per E-Mail an support@" + App.ProductName + ".example");
            return false;
        }
    }
}
