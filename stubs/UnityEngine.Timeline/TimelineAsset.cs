// Stand-in for UnityEngine.Timeline: timeline asset holding tracks, tracks holding markers.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    public class TimelineAsset : PlayableAsset
    {
        public enum DurationMode
        {
            BasedOnClips,
            FixedLength,
        }

        readonly List<TrackAsset> tracks = new List<TrackAsset>();

        public DurationMode durationMode { get; set; }
        public double fixedDuration { get; set; }

        public override double duration
        {
            get
            {
                if (durationMode == DurationMode.FixedLength)
                {
                    return fixedDuration;
                }
                double end = 0.0;
                foreach ((double t, INotification _) in GetTimedNotifications())
                {
                    end = System.Math.Max(end, t);
                }
                return end;
            }
        }

        public IEnumerable<TrackAsset> GetOutputTracks() => tracks;

        public T CreateTrack<T>(string name) where T : TrackAsset, new()
        {
            T track = new T();
            track.name = name;
            tracks.Add(track);
            return track;
        }

        internal override IEnumerable<(double time, INotification notification)> GetTimedNotifications()
        {
            foreach (TrackAsset track in tracks)
            {
                foreach (IMarker marker in track.GetMarkers())
                {
                    if (marker is INotification notification)
                    {
                        yield return (marker.time, notification);
                    }
                }
            }
        }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        readonly List<IMarker> markers = new List<IMarker>();

        public IEnumerable<IMarker> GetMarkers() => markers;

        public T CreateMarker<T>(double time) where T : ScriptableObject, IMarker
        {
            T marker = ScriptableObject.CreateInstance<T>();
            marker.time = time;
            marker.Initialize(this);
            markers.Add(marker);
            return marker;
        }
    }

    public class MarkerTrack : TrackAsset
    {
    }
}
