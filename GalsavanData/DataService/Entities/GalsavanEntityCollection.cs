using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// Observable list of entities, the base of every Galsavan*Collection of the data service.
    /// </summary>
    public class GalsavanEntityCollection<T> : ObservableCollection<T>
    {
        public GalsavanEntityCollection()
        {
        }

        /// <summary>
        /// Null items yield an empty collection instead of an exception.
        /// </summary>
        public GalsavanEntityCollection(IEnumerable<T> items) : base(items ?? Enumerable.Empty<T>())
        {
        }

        /// <summary>
        /// Items are added one at a time, so each raises its own CollectionChanged event. A null
        /// sequence throws.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public int RemoveAll(Func<T, bool> predicate)
        {
            // Matches are copied first, because removing from the collection while enumerating it
            // would throw.
            var removed = this.Where(predicate).ToList();
            foreach (var item in removed)
            {
                Remove(item);
            }
            // Returns the number of matches found, 0 when nothing matched.
            return removed.Count;
        }
    }
}
