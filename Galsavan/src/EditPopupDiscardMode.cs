/*
 * Two discard modes, 0 and 1, whose names differ only by including Save.
 */
namespace Galsavan
{
    public enum EditPopupDiscardMode
    {
        CancelDiscardSave = 0,
        CancelDiscard = 1,
    }
}
