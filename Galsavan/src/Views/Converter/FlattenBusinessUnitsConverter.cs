using GalsavanData.UserManagement.Entities;
using ZalvoVel.UI;

namespace Galsavan.Views.Converter
{
    /// <summary>
    /// Lists a business unit tree as one list, parents before their children, for a selection box.
    /// </summary>
    public sealed class FlattenBusinessUnitsConverter : ConverterBase<GalsavanBusinessUnitCollection, GalsavanBusinessUnitCollection>
    {
        public override GalsavanBusinessUnitCollection Convert(GalsavanBusinessUnitCollection value)
        {
            return value?.FlattenHierarchy();
        }
    }
}
