// Stand-in for UnityEngine: an engine operation that finishes on a later frame; coroutines yield it.
using System;

namespace UnityEngine
{
    public class AsyncOperation : CustomYieldInstruction
    {
        Action<AsyncOperation> m_Completed;

        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public override bool keepWaiting => !isDone;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value(this);
                }
                else
                {
                    m_Completed += value;
                }
            }
            remove
            {
                m_Completed -= value;
            }
        }

        internal Action ready;

        internal void Hold()
        {
            progress = 0.9f;
            Action handler = ready;
            ready = null;
            handler?.Invoke();
        }

        internal void Finish()
        {
            progress = 1f;
            isDone = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            handlers?.Invoke(this);
        }
    }
}
