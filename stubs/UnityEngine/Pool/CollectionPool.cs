// Stand-in for UnityEngine: pools of collections, really reused; released collections are cleared.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> s_Free = new Stack<TCollection>();

        public static TCollection Get()
        {
            lock (s_Free)
            {
                return s_Free.Count > 0 ? s_Free.Pop() : new TCollection();
            }
        }

        public static PooledObject<TCollection> Get(out TCollection value)
        {
            value = Get();
            return new PooledObject<TCollection>(value, Release);
        }

        public static void Release(TCollection toRelease)
        {
            toRelease.Clear();
            lock (s_Free)
            {
                s_Free.Push(toRelease);
            }
        }
    }

    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_ToReturn;
        readonly Action<T> m_Release;

        internal PooledObject(T value, Action<T> release)
        {
            m_ToReturn = value;
            m_Release = release;
        }

        void IDisposable.Dispose()
        {
            m_Release?.Invoke(m_ToReturn);
        }
    }
}
