/*
 * A Timeline marker asking to set (Play) or clear (Stop) one named bool animator parameter.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Serialization;
using UnityEngine.Timeline;

namespace Animation
{
    public class AnimatorStateMarker : Marker, INotification, INotificationOptionProvider
    {
        public enum ActionType
        {
            Play,
            Stop
        }

        [SerializeField] private ActionType action;
        /// <summary>
        /// Loads values saved under the old field name stateId into boolParamId.
        /// </summary>
        [FormerlySerializedAs("stateId")]
        [SerializeField] private string boolParamId;

        public ActionType Action => action;
        public string BoolParamId => boolParamId;

        public PropertyName id => default;
        public NotificationFlags flags => default;
    }
}
