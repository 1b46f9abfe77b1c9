using System.ComponentModel;
using System.Windows.Controls;

namespace ZalvoVel
{
    /// <summary>
    /// List view of the application's lists; its look comes from the application's styles.
    /// </summary>
    public class GalsavanListView : ListView
    {
        private string _SortColumn;

        /// <summary>
        /// Name of the item property the list is sorted by (ascending); null or empty leaves it unsorted.
        /// </summary>
        public string SortColumn
        {
            get { return _SortColumn; }
            set
            {
                _SortColumn = value;
                Items.SortDescriptions.Clear();
                if (!string.IsNullOrEmpty(value))
                    Items.SortDescriptions.Add(new SortDescription(value, ListSortDirection.Ascending));
            }
        }
    }
}
