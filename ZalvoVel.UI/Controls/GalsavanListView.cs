using System.Windows.Controls;

namespace ZalvoVel
{
    /// <summary>
    /// List view of the application's lists; its look comes from the application's styles.
    /// </summary>
    public class GalsavanListView : ListView
    {
        /// <summary>
        /// Scrolls the item at the index into view; an index outside the items does nothing.
        /// </summary>
        public void ScrollIndexIntoView(int index)
        {
            if (index >= 0 && index < Items.Count)
                ScrollIntoView(Items[index]);
        }
    }
}
