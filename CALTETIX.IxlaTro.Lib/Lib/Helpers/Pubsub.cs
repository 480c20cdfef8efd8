/*
 * Shares one Action per type T between Publisher and Subscriber. The Subscriber setter replaces
 * the stored delegate, and Publish invokes whatever is stored. To attach several handlers, combine
 * them, as in Subscriber<T>.Instance += handler, which reads the current delegate, combines it and
 * stores the result.
 */
using System;
using System.Collections.Concurrent;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public static class Publisher<T> where T : new()
    {
        public static ConcurrentDictionary<Type, Action<T>> _instance = new ConcurrentDictionary<Type, Action<T>>();

        public static Action<T> Instance
        {
            get
            {
                // Stores a no-op action on first access, so publishing before anyone subscribes
                // does nothing.
                return _instance.GetOrAdd(typeof(T), (t) => { new T(); return (a) => { }; });
            }
        }

        public static void Publish(T arg)
        {
            Instance(arg);
        }
    }

    public static class Subscriber<T> where T : new()
    {
        public static Action<T> Instance
        {
            get
            {
                return Publisher<T>._instance.GetOrAdd(typeof(T), (t) => { new T(); return (a) => { }; });
            }
            set
            {
                Publisher<T>._instance[typeof(T)] = value;
            }
        }
    }
}
