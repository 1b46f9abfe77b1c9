/*
 * Selects one of four conversions, numbered 0 to 3, three of them working from prescription units.
 */
namespace Galsavan
{
    public enum DigaConverterMethod
    {
        IndicationsFromPrescriptionUnits = 0,
        ContraIndicationsFromPrescriptionUnits = 1,
        ContraindicationExlusionCriteriaFromPrescriptionUnits = 2,
        DigaDisplayName = 3,
    }
}
