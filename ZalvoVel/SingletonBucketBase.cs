using System;
using System.Collections.Generic;

namespace ZalvoVel
{
    /// <summary>
    /// A bucket of single instances, one per type, kept for each derived bucket class.
    /// </summary>
    public abstract class SingletonBucketBase<TBucket> where TBucket : SingletonBucketBase<TBucket>
    {
        private static readonly Dictionary<Type, object> _Instances = new Dictionary<Type, object>();

        /// <summary>
        /// The stored instance of T; with create, a missing one is made with T's (also non-public)
        /// parameterless constructor and stored first.
        /// </summary>
        protected static T Get<T>(bool create = false)
        {
            lock (_Instances)
            {
                if (_Instances.TryGetValue(typeof(T), out object instance) && instance != null)
                {
                    return (T)instance;
                }
                if (!create)
                {
                    return default;
                }
                T created = (T)Activator.CreateInstance(typeof(T), true);
                _Instances[typeof(T)] = created;
                return created;
            }
        }

        /// <summary>
        /// Stores the instance of T. Another instance already stored (by a thread that got there
        /// first) is kept unless overwrite is given; null always clears the entry.
        /// </summary>
        protected static void Set<T>(T value, bool overwrite = false)
        {
            lock (_Instances)
            {
                if (!overwrite && value != null && _Instances.TryGetValue(typeof(T), out object existing) && existing != null)
                {
                    return;
                }
                _Instances[typeof(T)] = value;
            }
        }

        /// <summary>
        /// True when a (non-null) instance of T is stored.
        /// </summary>
        protected static bool Exists<T>()
        {
            lock (_Instances)
            {
                return _Instances.TryGetValue(typeof(T), out object instance) && instance != null;
            }
        }
    }
}
