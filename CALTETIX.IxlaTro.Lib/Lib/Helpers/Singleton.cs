/*
 * Creates one T per type lazily on the first read, using its parameterless constructor, and shares
 * it across threads. The setter replaces the stored object, and every later read returns the
 * replacement.
 */
using System;
using System.Collections.Concurrent;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public static class Singleton<T> where T : new()
    {
        private static ConcurrentDictionary<Type, T> _instances = new ConcurrentDictionary<Type, T>();

        public static T Instance
        {
            get
            {
                return _instances.GetOrAdd(typeof(T), (t) => new T());
            }
            set
            {
                _instances[typeof(T)] = value;
            }
        }
    }
}
