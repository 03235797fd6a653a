// Stand-in for Unity.Collections: fixed-length array over managed storage (pinned when T has no references) or over foreign memory; copies share storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
    public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal void* m_Buffer;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Array = Allocate(length);
            m_Offset = 0;
            m_Buffer = null;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
            : this(array.Length, allocator)
        {
            Array.Copy(array, m_Array, array.Length);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
            : this(array.Length, allocator)
        {
            array.AsReadOnlySpan().CopyTo(m_Array);
        }

        internal NativeArray(T[] array, int offset, int length)
        {
            m_Array = array;
            m_Offset = offset;
            m_Buffer = null;
            m_Length = length;
        }

        internal NativeArray(void* buffer, int length)
        {
            m_Array = null;
            m_Offset = 0;
            m_Buffer = buffer;
            m_Length = length;
        }

        internal static T[] Allocate(int length)
        {
            return RuntimeHelpers.IsReferenceOrContainsReferences<T>() ? new T[length] : GC.AllocateArray<T>(length, pinned: true);
        }

        public int Length => m_Length;

        public bool IsCreated => m_Array != null || m_Buffer != null;

        public T this[int index]
        {
            get => ElementAt(index);
            set => ElementAt(index) = value;
        }

        internal ref T ElementAt(int index)
        {
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            }
            if (m_Array != null)
            {
                return ref m_Array[m_Offset + index];
            }
            return ref Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index);
        }

        internal void* GetPointer()
        {
            return m_Array != null ? Unsafe.AsPointer(ref m_Array[m_Offset]) : m_Buffer;
        }

        public Span<T> AsSpan()
        {
            return m_Array != null ? new Span<T>(m_Array, m_Offset, m_Length) : new Span<T>(m_Buffer, m_Length);
        }

        public ReadOnlySpan<T> AsReadOnlySpan() => AsSpan();

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), $"GetSubArray({start}, {length}) is out of range of '{m_Length}' Length.");
            }
            if (m_Array != null)
            {
                return new NativeArray<T>(m_Array, m_Offset + start, length);
            }
            return new NativeArray<T>((byte*)m_Buffer + (long)start * Unsafe.SizeOf<T>(), length);
        }

        public void CopyFrom(T[] array)
        {
            CheckLengths(array.Length, m_Length);
            array.AsSpan().CopyTo(AsSpan());
        }

        public void CopyFrom(NativeArray<T> array)
        {
            CheckLengths(array.Length, m_Length);
            array.AsReadOnlySpan().CopyTo(AsSpan());
        }

        public void CopyTo(T[] array)
        {
            CheckLengths(m_Length, array.Length);
            AsReadOnlySpan().CopyTo(array);
        }

        public T[] ToArray() => AsSpan().ToArray();

        public static void Copy(NativeArray<T> src, T[] dst, int length)
        {
            src.AsReadOnlySpan().Slice(0, length).CopyTo(dst.AsSpan(0, length));
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            src.AsReadOnlySpan().Slice(srcIndex, length).CopyTo(dst.AsSpan(dstIndex, length));
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            src.AsSpan(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        }

        static void CheckLengths(int src, int dst)
        {
            if (src != dst)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
        }

        public void Dispose()
        {
            m_Array = null;
            m_Buffer = null;
            m_Length = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
