using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalvoVel.Extensions;

namespace ValbeRia.Entities
{
    /// <summary>
    /// Base of every data entity: raises PropertyChanged when a property's value changes.
    /// </summary>
    public abstract class Entity : INotifyPropertyChanged
    {
        private int _Id;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Database id of the record (0 while not stored).
        /// </summary>
        public virtual int Id { get => _Id; set => Set(ref _Id, value); }

        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs from the stored one.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RaisePropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                RaisePropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Trims the text and folds inner runs of white space to one blank; empty text becomes
        /// null when nullIfEmpty is set.
        /// </summary>
        public static string WellformString(string value, bool nullIfEmpty)
        {
            return StringExtensions.WellformString(value, nullIfEmpty);
        }

        /// <summary>
        /// WellformString for every item, then the optional transform; empty items are dropped when
        /// removeEmptyItems is set, and an empty array becomes null when nullIfEmpty is set.
        /// </summary>
        public static string[] WellformStringArray(string[] values, bool nullIfEmpty, Func<string, string> transform, bool removeEmptyItems)
        {
            if (values == null)
            {
                return null;
            }
            IEnumerable<string> items = values.Select(v => WellformString(v, removeEmptyItems)).Select(v => v == null || transform == null ? v : transform(v));
            string[] result = (removeEmptyItems ? items.Where(v => v != null) : items).ToArray();
            return result.Length == 0 && nullIfEmpty ? null : result;
        }
    }
}
