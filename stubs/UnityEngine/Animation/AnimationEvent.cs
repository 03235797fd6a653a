// Stand-in for UnityEngine: an animation clip's event, the function the Animator calls on its GameObject's scripts when a
// playing state's clip passes the event's time, with one of its parameters.
namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }
}
