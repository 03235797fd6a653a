// Stand-in for UnityEngine.Playables: base of playable assets (timelines); lists the notifications it holds by time.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual double duration => double.PositiveInfinity;

        internal virtual IEnumerable<(double time, INotification notification)> GetTimedNotifications()
        {
            yield break;
        }
    }
}
