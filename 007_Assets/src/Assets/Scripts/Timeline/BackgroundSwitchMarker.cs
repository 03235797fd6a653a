/*
 * A Timeline marker asking to hide or restore the scene background at a given speed.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Animation
{
    public class BackgroundSwitchMarker : Marker, INotification, INotificationOptionProvider
    {
        public enum SwitchType
        {
            Hide,
            Restore
        }

        [SerializeField] private SwitchType switchType;
        /// <summary>
        /// The inspector keeps speed at 0 or above; it defaults to 1.
        /// </summary>
        [SerializeField, Min(0f)] public float speed = 1f;

        public SwitchType Type => switchType;
        public float Speed => speed;

        public PropertyName id => default;
        public NotificationFlags flags => default;
    }
}
