/*
 * Shows the recommended-price element only for a product package that has a recommended price but
 * no pharmacy sale price. Every other input collapses it, including null and non-package values.
 */
using System;

namespace Galsavan
{
    public sealed class UvpPriceVisibilityConverter : ZalvoVel.UI.ConverterBase<object, System.Windows.Visibility>
    {
        public override System.Windows.Visibility Convert(object value)
        {
            var package = value as GalsavanData.DataService.Entities.GalsavanProductPackage;
            if (package != null)
            {
                if (package.PriceRecommended != null)
                {
                    if (package.PricePharmacySale != null)
                    {
                        return System.Windows.Visibility.Collapsed;
                    }
                }

                // This is reached only when at least one of the two prices is missing, so a
                // non-null recommended price here means the pharmacy sale price is null.
                if (package.PriceRecommended != null)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                return System.Windows.Visibility.Collapsed;
            }
        }
    }
}
