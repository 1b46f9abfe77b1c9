/*
 * Turns a bound product into the price header text, choosing "UVP" or "AVP" by its IsPriceUvP
 * flag, and yields an empty string for any other value, including null.
 */
using System;

namespace Galsavan
{
    public sealed class PriceHeaderConverter : ZalvoVel.UI.ConverterBase<object, object>
    {
        public override object Convert(object value)
        {
            var product = value as GalsavanData.DataService.Entities.GalsavanProduct;
            if (product != null)
            {
                return product.IsPriceUvP ? "UVP" : "AVP";
            }

            return string.Empty;
        }
    }
}
