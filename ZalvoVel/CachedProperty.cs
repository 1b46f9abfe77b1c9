using System;

namespace ZalvoVel
{
    /// <summary>
    /// A value read through a getter and kept for a time span; after that, or after Invalidate,
    /// the next Get reads it again.
    /// </summary>
    public sealed class CachedProperty<T>
    {
        private readonly Func<T> _Getter;
        private readonly TimeSpan _Lifetime;
        private readonly object _Lock = new object();
        private T _Value;
        private DateTime? _ReadAt;

        public CachedProperty(Func<T> getter, TimeSpan lifetime)
        {
            _Getter = getter ?? throw new ArgumentNullException(nameof(getter));
            _Lifetime = lifetime;
        }

        public T Get()
        {
            lock (_Lock)
            {
                DateTime now = DateTime.UtcNow;
                if (_ReadAt == null || now - _ReadAt.Value >= _Lifetime)
                {
                    _Value = _Getter();
                    _ReadAt = now;
                }
                return _Value;
            }
        }

        public void Invalidate()
        {
            lock (_Lock)
            {
                _ReadAt = null;
                _Value = default;
            }
        }

        public static explicit operator T(CachedProperty<T> property)
        {
            return property.Get();
        }
    }
}
