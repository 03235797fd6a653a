// Stand-in for UnityEngine.Timeline: markers placed on tracks at a time, and notification options.
using System;

namespace UnityEngine.Timeline
{
    public interface IMarker
    {
        double time { get; set; }
        TrackAsset parent { get; }
        void Initialize(TrackAsset parent);
    }

    public abstract class Marker : ScriptableObject, IMarker
    {
        public double time { get; set; }
        public TrackAsset parent { get; private set; }

        void IMarker.Initialize(TrackAsset parent)
        {
            this.parent = parent;
        }
    }

    [Flags]
    public enum NotificationFlags : short
    {
        TriggerInEditMode = 1 << 0,
        Retroactive = 1 << 1,
        TriggerOnce = 1 << 2,
    }

    public interface INotificationOptionProvider
    {
        NotificationFlags flags { get; }
    }
}
