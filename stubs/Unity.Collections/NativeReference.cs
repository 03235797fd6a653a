// Stand-in for Unity.Collections: a single value in shared storage; copies see the same value.
using System;

namespace Unity.Collections
{
    public struct NativeReference<T> : IDisposable where T : unmanaged
    {
        sealed class Box
        {
            public T value;
        }

        Box m_Box;

        public NativeReference(Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Box = new Box();
        }

        public NativeReference(T value, Allocator allocator)
        {
            m_Box = new Box { value = value };
        }

        public bool IsCreated => m_Box != null;

        public T Value
        {
            get => m_Box.value;
            set => m_Box.value = value;
        }

        public void Dispose()
        {
            m_Box = null;
        }
    }
}
