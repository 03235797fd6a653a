// Stand-in for UnityEngine.Rendering: per-frame context items kept by type.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class ContextItem
    {
        public abstract void Reset();
    }

    public class ContextContainer : IDisposable
    {
        private readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!items.TryGetValue(typeof(T), out ContextItem item))
            {
                throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
            }
            return (T)item;
        }

        public T Create<T>() where T : ContextItem, new()
        {
            T item = new T();
            items[typeof(T)] = item;
            return item;
        }

        public bool Contains<T>() where T : ContextItem, new() => items.ContainsKey(typeof(T));

        public void Dispose()
        {
            foreach (ContextItem item in items.Values)
            {
                item.Reset();
            }
            items.Clear();
        }
    }
}
