// Stand-in for Addressables: handles on a load operation; a handle turns invalid once its operation is released.
using System;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle : IEquatable<AsyncOperationHandle>
    {
        internal readonly AsyncOp m_Op;
        internal readonly int m_Version;

        internal AsyncOperationHandle(AsyncOp op) : this(op, op.version)
        {
        }

        internal AsyncOperationHandle(AsyncOp op, int version)
        {
            m_Op = op;
            m_Version = version;
        }

        internal AsyncOp Op
        {
            get
            {
                if (!IsValid())
                {
                    throw new Exception("Attempting to use an invalid operation handle");
                }
                return m_Op;
            }
        }

        public bool IsDone => !IsValid() || m_Op.isDone;
        public AsyncOperationStatus Status => Op.status;
        public object Result => Op.result;
        public Exception OperationException => Op.exception;
        public float PercentComplete => Op.isDone ? 1f : (Op.progress?.Invoke() ?? 0f);
        public Task<object> Task => Op.task;

        public event Action<AsyncOperationHandle> Completed
        {
            add { Op.AddCompleted(value, value); }
            remove { Op.RemoveCompleted(value); }
        }

        public bool IsValid()
        {
            return m_Op != null && m_Op.version == m_Version;
        }

        public DownloadStatus GetDownloadStatus()
        {
            return new DownloadStatus { IsDone = IsDone };
        }

        public AsyncOperationHandle<T> Convert<T>()
        {
            return new AsyncOperationHandle<T>(m_Op, m_Version);
        }

        public void Release()
        {
            if (IsValid())
            {
                m_Op.Release();
            }
        }

        public bool Equals(AsyncOperationHandle other) { return m_Op == other.m_Op && m_Version == other.m_Version; }
        public override bool Equals(object obj) { return obj is AsyncOperationHandle other && Equals(other); }
        public override int GetHashCode() { return m_Op == null ? 0 : m_Op.GetHashCode() * 17 + m_Version; }
    }

    public struct AsyncOperationHandle<TObject> : IEquatable<AsyncOperationHandle<TObject>>
    {
        readonly AsyncOp m_Op;
        readonly int m_Version;

        internal AsyncOperationHandle(AsyncOp op, int version)
        {
            m_Op = op;
            m_Version = version;
        }

        internal AsyncOperationHandle(AsyncOp op) : this(op, op.version)
        {
        }

        public bool IsDone => ((AsyncOperationHandle)this).IsDone;
        public AsyncOperationStatus Status => ((AsyncOperationHandle)this).Status;
        public TObject Result => (TObject)(((AsyncOperationHandle)this).Result ?? default(TObject));
        public Exception OperationException => ((AsyncOperationHandle)this).OperationException;
        public float PercentComplete => ((AsyncOperationHandle)this).PercentComplete;

        public Task<TObject> Task
        {
            get
            {
                Task<object> task = ((AsyncOperationHandle)this).Task;
                return task.ContinueWith(t => (TObject)(t.Result ?? default(TObject)), TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                Action<AsyncOperationHandle<TObject>> handler = value;
                ((AsyncOperationHandle)this).Op.AddCompleted(value, h => handler(h.Convert<TObject>()));
            }
            remove
            {
                ((AsyncOperationHandle)this).Op.RemoveCompleted(value);
            }
        }

        public bool IsValid()
        {
            return ((AsyncOperationHandle)this).IsValid();
        }

        public DownloadStatus GetDownloadStatus()
        {
            return ((AsyncOperationHandle)this).GetDownloadStatus();
        }

        public void Release()
        {
            ((AsyncOperationHandle)this).Release();
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle)
        {
            return new AsyncOperationHandle(handle.m_Op, handle.m_Version);
        }

        public bool Equals(AsyncOperationHandle<TObject> other) { return m_Op == other.m_Op && m_Version == other.m_Version; }
        public override bool Equals(object obj) { return obj is AsyncOperationHandle<TObject> other && Equals(other); }
        public override int GetHashCode() { return m_Op == null ? 0 : m_Op.GetHashCode() * 17 + m_Version; }
    }
}
