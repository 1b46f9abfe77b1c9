/*
 * Pairs a read-only typed object with TiCardInfo; the covariant T lets a derived-type card stand
 * in for a base-type card.
 */
using GalsavanData.Ti.Entities;

namespace Galsavan.Models.Ti.Interfaces
{
    public interface ITIEntryCard<out T>
    {
        T ErpObject { get; }

        TiCardInfo CardInfo { get; }
    }
}
