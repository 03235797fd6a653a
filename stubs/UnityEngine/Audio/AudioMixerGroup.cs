// Stand-in for UnityEngine.Audio: mixer group asset (a plain reference; no mixing).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
