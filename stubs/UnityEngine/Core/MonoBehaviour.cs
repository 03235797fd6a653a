// Stand-in for UnityEngine: MonoBehaviour life cycle (Awake/OnEnable/Start/OnDisable/OnDestroy), coroutines and Invoke.
using System.Collections;
using System.Reflection;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableCalled;
        internal bool started;
        internal int executionOrder;
        CancellationTokenSource destroyTokenSource;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (destroyTokenSource == null)
                {
                    destroyTokenSource = new CancellationTokenSource();
                    if (destroyed)
                    {
                        destroyTokenSource.Cancel();
                    }
                }
                return destroyTokenSource.Token;
            }
        }

        internal override void StandInCloned()
        {
            awoken = false;
            enableCalled = false;
            started = false;
            destroyTokenSource = null;
        }

        internal override void StandInActivate()
        {
            if (!awoken)
            {
                awoken = true;
                Player.Register(this);
                Messages.Call(this, "Awake");
                if (destroyed || !ownerObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (enabledField && !enableCalled)
            {
                enableCalled = true;
                Messages.Call(this, "OnEnable");
            }
        }

        internal override void StandInDeactivate(bool objectInactive)
        {
            if (enableCalled)
            {
                enableCalled = false;
                Messages.Call(this, "OnDisable");
            }
            if (objectInactive)
            {
                Player.StopCoroutines(this, null);
            }
        }

        internal override void StandInDestroy()
        {
            StandInDeactivate(true);
            Player.CancelInvokes(this, null);
            if (awoken)
            {
                destroyTokenSource?.Cancel();
                Messages.Call(this, "OnDestroy");
            }
        }

        internal void CallStart()
        {
            started = true;
            if (Messages.Call(this, "Start") is IEnumerator routine)
            {
                StartCoroutine(routine);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (ownerObject == null || !ownerObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!", this);
                return null;
            }
            var co = new Coroutine(this);
            co.stack.Push(routine);
            Player.coroutines.Add(co);
            Player.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                Player.StopCoroutines(this, routine);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in Player.coroutines.ToArray())
            {
                if (!co.done && ReferenceEquals(co.owner, this) && co.stack.Contains(routine))
                {
                    Player.StopCoroutines(this, co);
                }
            }
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            MethodInfo m = Messages.Find(GetType(), methodName);
            if (m == null)
            {
                Debug.LogError($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.", this);
                return;
            }
            Player.invokes.Add(new Player.InvokeEntry { target = this, name = methodName, method = m, time = Time.time + time, repeat = repeatRate });
        }

        public void CancelInvoke() => Player.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => Player.CancelInvokes(this, methodName);
    }
}
