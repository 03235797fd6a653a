// Stand-in for UnityEngine: Microphone with no recording device (Start finds no device and returns null).
namespace UnityEngine
{
    public sealed class Microphone
    {
        public static string[] devices => new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Debug.LogError("Microphone: no recording device");
            return null;
        }

        public static void End(string deviceName) { }

        public static bool IsRecording(string deviceName) => false;

        public static int GetPosition(string deviceName) => 0;
    }
}
