// Stand-in for UnityEngine.Rendering: GPU readbacks complete at once (nothing was drawn to read: the data is zeros).
using System;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal int m_ByteCount;

        public bool done => true;
        public bool hasError => false;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            return new NativeArray<T>(m_ByteCount / System.Runtime.CompilerServices.Unsafe.SizeOf<T>(), Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest { m_ByteCount = src == null ? 0 : src.width * src.height * 4 };
            callback?.Invoke(request);
            return request;
        }
    }
}
