/*
 * A Timeline marker carrying a baked animation to play and whether it plays at the ultimate buffer
 * level.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Animation
{
    public class CommandAnimationMarker : Marker, INotification, INotificationOptionProvider
    {
        [SerializeField] private BakedAnimation animation;
        [SerializeField] private bool ultimate;

        public BakedAnimation Animation => animation;
        public bool Ultimate => ultimate;

        public PropertyName id => default;
        public NotificationFlags flags => default;

        /// <summary>
        /// Gives an empty name when no animation is assigned.
        /// </summary>
        public string AnimationName => animation != null ? animation.name : "";
    }
}
