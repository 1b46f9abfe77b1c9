/*
 * Pagination item kinds: page buttons, text, and first, last, back and forward buttons.
 */
namespace Galsavan
{
    public enum PaginationItemType
    {
        PageButton = 0,
        Text = 1,
        FirstButton = 2,
        LastButton = 3,
        BackButton = 4,
        ForwardButton = 5,
    }
}
