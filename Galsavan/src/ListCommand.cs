/*
 * List commands, numbered 0 to 11: refresh, create, edit and delete, five custom slots, and
 * expand-all and collapse-all.
 */
namespace Galsavan
{
    public enum ListCommand
    {
        None = 0,
        Refresh = 1,
        Create = 2,
        Edit = 3,
        Delete = 4,
        Custom1 = 5,
        Custom2 = 6,
        Custom3 = 7,
        Custom4 = 8,
        Custom5 = 9,
        ExpandAll = 10,
        CollapseAll = 11,
    }
}
