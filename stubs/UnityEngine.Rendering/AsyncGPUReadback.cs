// Stand-in for UnityEngine.Rendering: GPU readbacks complete at once (nothing was drawn to read).
using System;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest();
            callback?.Invoke(request);
            return request;
        }
    }
}
