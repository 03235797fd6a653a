// Stand-in for UnityEngine: Awaitable.EndOfFrameAsync, completed by the frame driver at the end of the frame.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Awaitable
    {
        Action continuation;
        bool completed;
        bool canceled;
        internal CancellationToken token;

        public static Awaitable EndOfFrameAsync(CancellationToken cancellationToken = default)
        {
            var a = new Awaitable { token = cancellationToken };
            lock (Player.endOfFrameAwaitables)
            {
                Player.endOfFrameAwaitables.Add(a);
            }
            return a;
        }

        internal void Complete()
        {
            Action next;
            lock (this)
            {
                completed = true;
                canceled = token.IsCancellationRequested;
                next = continuation;
                continuation = null;
            }
            next?.Invoke();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable awaitable;

            internal Awaiter(Awaitable awaitable)
            {
                this.awaitable = awaitable;
            }

            public bool IsCompleted => awaitable.completed;

            public void OnCompleted(Action continuation)
            {
                bool runNow;
                lock (awaitable)
                {
                    runNow = awaitable.completed;
                    if (!runNow)
                    {
                        awaitable.continuation += continuation;
                    }
                }
                if (runNow)
                {
                    continuation();
                }
            }

            public void GetResult()
            {
                if (awaitable.canceled)
                {
                    throw new OperationCanceledException(awaitable.token);
                }
            }
        }
    }
}
