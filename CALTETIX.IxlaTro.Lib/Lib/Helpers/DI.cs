/*
 * Keeps at most one object per type argument, shared across threads. Register stores only the
 * first object given and returns whichever one is stored, Instance gives default until then, and
 * Unregister empties the slot.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public static class DI<T>
    {
        public static T Register(T obj)
        {
            // If an object is already registered, the argument is discarded and the earlier object
            // is returned.
            return _instances.GetOrAdd(typeof(T), obj);
        }
        public static void Unregister()
        {
            _instances.TryRemove(typeof(T), out _);
        }

        private static ConcurrentDictionary<Type, T> _instances = new ConcurrentDictionary<Type, T>();

        public static T Instance
        {
            get
            {
                return _instances.TryGetValue(typeof(T), out var obj) ? obj : default;
            }
        }
    }
}
