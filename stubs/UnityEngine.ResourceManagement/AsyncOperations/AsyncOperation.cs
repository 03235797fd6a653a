// Stand-in for Addressables: the shared state behind operation handles (result, status, reference count, completion).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal sealed class AsyncOp
    {
        readonly List<KeyValuePair<Delegate, Action<AsyncOperationHandle>>> m_Completed = new List<KeyValuePair<Delegate, Action<AsyncOperationHandle>>>();
        readonly TaskCompletionSource<object> m_Task = new TaskCompletionSource<object>();

        public int version;
        public int refCount = 1;
        public object result;
        public AsyncOperationStatus status;
        public Exception exception;
        public bool isDone;
        public Func<float> progress;
        public Action onDestroy;

        public Task<object> task => m_Task.Task;

        public void Succeed(object value)
        {
            result = value;
            status = AsyncOperationStatus.Succeeded;
            Finish();
        }

        public void Fail(Exception error)
        {
            exception = error;
            status = AsyncOperationStatus.Failed;
            Debug.LogError("OperationException : " + error.Message);
            Finish();
        }

        public void AddCompleted(Delegate key, Action<AsyncOperationHandle> handler)
        {
            if (isDone)
            {
                handler(new AsyncOperationHandle(this));
            }
            else
            {
                m_Completed.Add(new KeyValuePair<Delegate, Action<AsyncOperationHandle>>(key, handler));
            }
        }

        public void RemoveCompleted(Delegate key)
        {
            m_Completed.RemoveAll(pair => pair.Key == key);
        }

        public void Acquire()
        {
            refCount++;
        }

        public void Release()
        {
            if (--refCount == 0)
            {
                version++;
                onDestroy?.Invoke();
            }
        }

        void Finish()
        {
            isDone = true;
            m_Task.TrySetResult(result);
            AsyncOperationHandle handle = new AsyncOperationHandle(this);
            foreach (KeyValuePair<Delegate, Action<AsyncOperationHandle>> pair in m_Completed.ToArray())
            {
                pair.Value(handle);
            }
            m_Completed.Clear();
        }
    }

    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public bool IsDone;

        public float Percent => TotalBytes > 0 ? (float)DownloadedBytes / TotalBytes : (IsDone ? 1f : 0f);
    }
}
