// Stand-in for UnityEngine.Playables: director playing a playable asset in time after Update, delivering marker notifications to receivers on its GameObject.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum PlayState
    {
        Paused = 0,
        Playing = 1,
    }

    public enum DirectorWrapMode
    {
        Hold = 0,
        Loop = 1,
        None = 2,
    }

    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> all = new List<PlayableDirector>();

        readonly Dictionary<Object, Object> bindings = new Dictionary<Object, Object>();
        PlayableGraph m_Graph;
        bool m_Playing;
        bool m_WasActive;

        public PlayableDirector()
        {
            StandIn.Player.AfterUpdate -= TickAll;
            StandIn.Player.AfterUpdate += TickAll;
            all.Add(this);
        }

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        public PlayableAsset playableAsset { get; set; }
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.Hold;
        public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public bool playOnAwake { get; set; } = true;
        public double time { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0.0;

        public PlayState state
        {
            get
            {
                Sync();
                return m_Playing ? PlayState.Playing : PlayState.Paused;
            }
        }

        public PlayableGraph playableGraph
        {
            get
            {
                Sync();
                return m_Graph;
            }
        }

        public void Play()
        {
            Sync();
            if (!m_Graph.IsValid())
            {
                m_Graph = PlayableGraph.Create(name);
                m_Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            }
            m_Graph.Play();
            m_Playing = true;
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (m_Graph.IsValid())
            {
                m_Graph.Stop();
            }
            m_Playing = false;
            paused?.Invoke(this);
        }

        public void Stop()
        {
            bool wasValid = m_Graph.IsValid();
            if (wasValid)
            {
                m_Graph.Destroy();
            }
            m_Graph = default;
            m_Playing = false;
            time = 0.0;
            if (wasValid)
            {
                stopped?.Invoke(this);
            }
        }

        public void Evaluate()
        {
            if (m_Graph.IsValid())
            {
                m_Graph.Evaluate();
            }
        }

        public Object GetGenericBinding(Object key) => key != null && bindings.TryGetValue(key, out Object value) ? value : null;

        public void SetGenericBinding(Object key, Object value)
        {
            if (key != null)
            {
                bindings[key] = value;
            }
        }

        void Sync()
        {
            bool active = gameObject != null && isActiveAndEnabled;
            if (active == m_WasActive)
            {
                return;
            }
            m_WasActive = active;
            if (active && playOnAwake)
            {
                Play();
            }
            else if (!active && m_Graph.IsValid())
            {
                Stop();
            }
        }

        void Advance(double deltaTime)
        {
            double length = duration;
            double start = time;
            double end = start + deltaTime;
            if (end < length)
            {
                time = end;
                Notify(start, end, false);
                return;
            }
            if (start >= length && extrapolationMode == DirectorWrapMode.Hold)
            {
                return;
            }
            Notify(start, length, true);
            if (extrapolationMode == DirectorWrapMode.Hold)
            {
                time = length;
            }
            else if (extrapolationMode == DirectorWrapMode.Loop && length > 0.0)
            {
                time = (end - length) % length;
                Notify(0.0, time, false);
            }
            else
            {
                Stop();
            }
        }

        void Notify(double from, double to, bool includeEnd)
        {
            if (playableAsset == null)
            {
                return;
            }
            INotificationReceiver[] receivers = GetComponents<INotificationReceiver>();
            foreach ((double t, INotification n) in playableAsset.GetTimedNotifications().OrderBy(e => e.time))
            {
                if (t >= from && (t < to || (includeEnd && t <= to)))
                {
                    foreach (INotificationReceiver receiver in receivers)
                    {
                        receiver.OnNotify(Playable.Null, n, null);
                    }
                }
            }
        }

        static void TickAll()
        {
            all.RemoveAll(d => d == null || d.gameObject == null);
            foreach (PlayableDirector director in all.ToArray())
            {
                director.Sync();
                if (!director.m_Playing || director.timeUpdateMode == DirectorUpdateMode.Manual)
                {
                    continue;
                }
                director.Advance(director.timeUpdateMode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }
    }
}
