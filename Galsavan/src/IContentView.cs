/*
 * A scrolling contract for a view, by single steps or whole pages, both directions.
 */
namespace Galsavan
{
    public interface IContentView
    {
        void ScrollUp();

        void ScrollDown();

        void ScrollPageUp();

        void ScrollPageDown();
    }
}
