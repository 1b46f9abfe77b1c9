using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Entities;

namespace GalsavanData.UserManagement.Entities
{
    /// <summary>
    /// Base of the user management records: the database id and the check and visibility state of list views.
    /// </summary>
    public abstract class GalsavanEntity : Entity
    {
        private bool _IsChecked;
        private bool _IsVisible = true;


        [JsonIgnore]
        public bool IsChecked { get => _IsChecked; set => Set(ref _IsChecked, value); }

        [JsonIgnore]
        public bool IsVisible { get => _IsVisible; set => Set(ref _IsVisible, value); }
    }

    /// <summary>
    /// A list of records with the selections the admin views make on it.
    /// </summary>
    public abstract class GalsavanEntityCollection<T, TCollection> : ObservableCollection<T>
        where T : GalsavanEntity
        where TCollection : GalsavanEntityCollection<T, TCollection>, new()
    {
        protected GalsavanEntityCollection()
        {
        }

        protected GalsavanEntityCollection(IEnumerable<T> items) : base(items ?? Enumerable.Empty<T>())
        {
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public void ForEach(Action<T> action)
        {
            foreach (var item in this.ToList())
            {
                action(item);
            }
        }

        public T FindById(int id) => this.FirstOrDefault(item => item.Id == id);

        public TCollection FindByIds(IEnumerable<int> ids)
        {
            var set = new HashSet<int>(ids);
            return Create(this.Where(item => set.Contains(item.Id)));
        }

        /// <summary>The items of this list whose id occurs in the other list.</summary>
        public TCollection FindMatching(IEnumerable<T> other) => FindByIds(other.Select(item => item.Id));

        public IEnumerable<int> GetIds() => this.Select(item => item.Id);

        public TCollection SelectChecked(bool isChecked = true) => Create(this.Where(item => item.IsChecked == isChecked));

        public TCollection SelectVisible(bool isVisible = true) => Create(this.Where(item => item.IsVisible == isVisible));

        /// <summary>True when all items are checked, false when none (or no item) is, null when mixed.</summary>
        public bool? GetCheckedState() => this.All(item => item.IsChecked) ? Count > 0 : this.Any(item => item.IsChecked) ? null : false;

        public void SetChecked(bool isChecked)
        {
            foreach (var item in this)
            {
                item.IsChecked = isChecked;
            }
        }

        private static TCollection Create(IEnumerable<T> items)
        {
            var result = new TCollection();
            result.AddRange(items);
            return result;
        }
    }
}
