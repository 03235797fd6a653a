// Stand-in for Unity.Collections: growable list over pinned managed storage; copies share the same list.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public unsafe struct NativeList<T> : IDisposable, IEnumerable<T> where T : unmanaged
    {
        sealed class Data
        {
            public T[] items;
            public int length;
        }

        Data m_Data;

        public NativeList(Allocator allocator)
            : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Data = new Data { items = NativeArray<T>.Allocate(Math.Max(initialCapacity, 1)), length = 0 };
        }

        public bool IsCreated => m_Data != null;

        public int Length => m_Data.length;

        public T this[int index]
        {
            get => AsArray()[index];
            set => AsArray().ElementAt(index) = value;
        }

        public static implicit operator NativeArray<T>(NativeList<T> nativeList) => nativeList.AsArray();

        public NativeArray<T> AsArray() => new NativeArray<T>(m_Data.items, 0, m_Data.length);

        void EnsureCapacity(int capacity)
        {
            if (capacity <= m_Data.items.Length)
            {
                return;
            }
            var items = NativeArray<T>.Allocate(Math.Max(capacity, m_Data.items.Length * 2));
            Array.Copy(m_Data.items, items, m_Data.length);
            m_Data.items = items;
        }

        public void Add(in T value)
        {
            EnsureCapacity(m_Data.length + 1);
            m_Data.items[m_Data.length++] = value;
        }

        public void AddRange(NativeArray<T> array)
        {
            AddRange(array.AsReadOnlySpan());
        }

        public void AddRange(void* ptr, int count)
        {
            AddRange(new ReadOnlySpan<T>(ptr, count));
        }

        void AddRange(ReadOnlySpan<T> values)
        {
            EnsureCapacity(m_Data.length + values.Length);
            values.CopyTo(m_Data.items.AsSpan(m_Data.length));
            m_Data.length += values.Length;
        }

        public void AddReplicate(in T value, int count)
        {
            EnsureCapacity(m_Data.length + count);
            Array.Fill(m_Data.items, value, m_Data.length, count);
            m_Data.length += count;
        }

        public void RemoveRange(int index, int count)
        {
            if (index < 0 || count < 0 || index + count > m_Data.length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), $"RemoveRange({index}, {count}) is out of range of '{m_Data.length}' Length.");
            }
            Array.Copy(m_Data.items, index + count, m_Data.items, index, m_Data.length - index - count);
            m_Data.length -= count;
        }

        public void Resize(int length, NativeArrayOptions options)
        {
            EnsureCapacity(length);
            if (length > m_Data.length)
            {
                Array.Clear(m_Data.items, m_Data.length, length - m_Data.length);
            }
            m_Data.length = length;
        }

        public void Clear()
        {
            m_Data.length = 0;
        }

        internal void* GetPointer() => AsArray().GetPointer();

        public void Dispose()
        {
            m_Data = null;
        }

        public IEnumerator<T> GetEnumerator() => AsArray().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
