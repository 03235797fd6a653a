// Stand-in for UnityEngine.Playables: notifications a director delivers to receivers.
namespace UnityEngine.Playables
{
    public interface INotification
    {
        PropertyName id { get; }
    }

    public interface INotificationReceiver
    {
        void OnNotify(Playable origin, INotification notification, object context);
    }
}

namespace UnityEngine
{
    public struct PropertyName
    {
        internal int id;

        public PropertyName(string name)
        {
            id = name == null ? 0 : name.GetHashCode();
        }
    }
}
