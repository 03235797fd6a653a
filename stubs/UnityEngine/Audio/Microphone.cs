// Stand-in for UnityEngine: Microphone with no recording device.
namespace UnityEngine
{
    public sealed class Microphone
    {
        public static string[] devices => new string[0];
    }
}
