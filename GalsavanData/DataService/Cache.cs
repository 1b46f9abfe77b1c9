using System;
using System.Collections.Concurrent;

namespace ValbeRia.Cache
{
    /// <summary>
    /// Keeps answers of a client by key, so that unchanging data is fetched once.
    /// </summary>
    public interface ICacheProvider
    {
        bool TryGet<T>(string key, out T value);

        void Set<T>(string key, T value, TimeSpan? lifetime = null);
    }

    /// <summary>
    /// Cache in the process memory; entries expire after their lifetime, or never without one.
    /// </summary>
    public sealed class MemoryCacheProvider : ICacheProvider
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime? Expires)> _Entries = new ConcurrentDictionary<string, (object, DateTime?)>();

        public bool TryGet<T>(string key, out T value)
        {
            if (_Entries.TryGetValue(key, out var entry) && entry.Value is T typed)
            {
                if (entry.Expires == null || entry.Expires > DateTime.UtcNow)
                {
                    value = typed;
                    return true;
                }
                _Entries.TryRemove(key, out _);
            }
            value = default;
            return false;
        }

        public void Set<T>(string key, T value, TimeSpan? lifetime = null)
        {
            _Entries[key] = (value, lifetime == null ? null : DateTime.UtcNow + lifetime);
        }
    }
}
