using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Sequence helpers that LINQ lacks.
    /// </summary>
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// True when a non-generic collection has at least one item.
        /// </summary>
        public static bool Any(this IEnumerable source)
        {
            if (source == null)
            {
                return false;
            }
            IEnumerator enumerator = source.GetEnumerator();
            try
            {
                return enumerator.MoveNext();
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }

        public static bool None<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static bool None<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source == null || !source.Any(predicate);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                return;
            }
            foreach (T item in source.ToArray())
            {
                action(item);
            }
        }

        /// <summary>
        /// The items' texts joined by the separator (nothing between them without one).
        /// </summary>
        public static string AsString<T>(this IEnumerable<T> source, string separator = null)
        {
            return source == null ? null : string.Join(separator ?? string.Empty, source);
        }

        /// <summary>
        /// The items' texts, one per line.
        /// </summary>
        public static string AsMultilineString<T>(this IEnumerable<T> source)
        {
            return AsString(source, Environment.NewLine);
        }

        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return source == null ? new ObservableCollection<T>() : new ObservableCollection<T>(source);
        }

        public static IEnumerable<T> ExceptNull<T>(this IEnumerable<T> source)
        {
            return source == null ? Enumerable.Empty<T>() : source.Where(item => item != null);
        }

        /// <summary>
        /// The sequence followed by one more item.
        /// </summary>
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, T item)
        {
            return source.Append(item);
        }

        /// <summary>
        /// One array made of this array and the others, in order.
        /// </summary>
        public static T[] Concat<T>(this T[] first, params T[][] others)
        {
            return first.Concat(others.SelectMany(array => array)).ToArray();
        }

        /// <summary>
        /// The sequence without every item equal to the given one.
        /// </summary>
        public static IEnumerable<T> Except<T>(this IEnumerable<T> source, T item)
        {
            return source.Where(element => !EqualityComparer<T>.Default.Equals(element, item));
        }

        /// <summary>
        /// The items of a non-generic collection as an array of T.
        /// </summary>
        public static T[] ToArray<T>(this IEnumerable source)
        {
            return source.Cast<T>().ToArray();
        }

        /// <summary>
        /// The items in ascending order.
        /// </summary>
        public static IEnumerable<T> Sort<T>(this IEnumerable<T> source)
        {
            return source.OrderBy(item => item);
        }

        public static int IndexOf<T>(this IEnumerable<T> source, T item)
        {
            int index = 0;
            foreach (T element in source)
            {
                if (EqualityComparer<T>.Default.Equals(element, item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Position of the first item that matches; -1 when none does.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (T element in source)
            {
                if (predicate(element))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }

        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items.ToArray())
            {
                collection.Remove(item);
            }
        }

        /// <summary>
        /// Removes every item that matches; returns how many were removed.
        /// </summary>
        public static int RemoveAll<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            T[] matches = collection.Where(predicate).ToArray();
            foreach (T item in matches)
            {
                collection.Remove(item);
            }
            return matches.Length;
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<Tuple<TKey, TValue>> pairs)
        {
            return pairs.ToDictionary(pair => pair.Item1, pair => pair.Item2);
        }

        public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        {
            return key != null && dictionary != null && dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
        }
    }
}
