/*
 * A Timeline marker carrying an event name and a free string payload; its notification id and
 * flags are left at defaults.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Animation
{
    public class AnimationEventMarker : Marker, INotification, INotificationOptionProvider
    {
        [SerializeField] private string eventName;
        public string strData;

        public string EventName => eventName;

        public PropertyName id => default;
        public NotificationFlags flags => default;
    }
}
