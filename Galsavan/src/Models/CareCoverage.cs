using System;

namespace Galsavan
{
    /// <summary>
    /// Insurance details of a patient that a pharmacy records beside the coverage of the bundle.
    /// </summary>
    public class CareCoverage
    {
        public bool AssignmentOfBenefits { get; set; }
        public DateTime? InsuranceStartDate { get; set; }
        public int InsuranceMaxRemainingYears { get; set; }
        public string InsurancePriceGroup { get; set; }
        public DateTime DocumentationTime { get; set; }
    }
}
