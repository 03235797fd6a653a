// Stand-in for UnityEngine: AudioListener keeping the global volume; no sound.
namespace UnityEngine
{
    public sealed class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
