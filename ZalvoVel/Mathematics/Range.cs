using System;

namespace ZalvoVel.Mathematics
{
    /// <summary>
    /// A closed interval from From to To.
    /// </summary>
    public sealed class Range<T> where T : IComparable<T>
    {
        public Range(T from, T to)
        {
            From = from;
            To = to;
        }

        public T From { get; }

        public T To { get; }

        public bool IsInside(T value)
        {
            return value.CompareTo(From) >= 0 && value.CompareTo(To) <= 0;
        }

        /// <summary>
        /// True when both ranges share more than a common end point.
        /// </summary>
        public bool IntersectsWith(Range<T> other)
        {
            return From.CompareTo(other.To) < 0 && other.From.CompareTo(To) < 0;
        }
    }
}
