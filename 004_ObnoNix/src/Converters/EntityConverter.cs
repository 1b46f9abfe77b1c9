using GalsavanData.DataService.Entities;
using ZalvoVel.UI;
using ValbeRia.Entities;

namespace ObnoNix.Converters
{
    public enum EntityConverterMethod
    {
        ProductPharmForm,
        ProductActiveComponents,
        ProductHintText,
        ProductHasDiscount130B,
        ProductBenefitAssessments,
        ProductPackageSize,
        ProductPackagePriceFixedColumnWidth,
        ProductPackagePricePatientPaymentAdd,
        ProductPackagePricePatientPaymentAddHintText,
        ProductPackagePriceDiscount130B,
        ProductPackageExtendedInformation,
        ProductBenefitAssessmentDateFrom,
        ItemDivisibility,
        ArvHintText,
        AmrHasFile,
        DocumentCategoryNamePart
    }

    /// <summary>
    /// Maps a single entity to display text or flags according to the configured method.
    /// </summary>
    public sealed class EntityConverter : ConverterBase<Entity, object, object>
    {
        public EntityConverterMethod Method { get; set; }

        public EntityConverter(EntityConverterMethod method)
        {
            Method = method;
        }

        /// <summary>
        /// OTX is checked before OTC, so a product flagged as both is labelled OTX. A null product
        /// or a product with neither flag yields null.
        /// </summary>
        internal static string GetOtcLabel(GalsavanProduct currentProduct)
        {
            if (currentProduct?.IsOtx == true)
            {
                return "OTX";
            }
            if (currentProduct?.IsOtc == true)
            {
                return "OTC";
            }
            return null;
        }
    }
}
