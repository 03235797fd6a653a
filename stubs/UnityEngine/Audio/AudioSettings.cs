// Stand-in for UnityEngine: AudioSettings with an output rate and a configuration that Reset applies; the engine's output
// device is the host's (StandIn.AudioOutputDevice): while it is gone the engine logs FMOD's output failure and Reset fails.
namespace UnityEngine
{
    public struct AudioConfiguration
    {
        public int sampleRate;
        public int dspBufferSize;
    }

    public sealed class AudioSettings
    {
        private static AudioConfiguration s_Configuration = new AudioConfiguration { sampleRate = 48000, dspBufferSize = 1024 };

        public static int outputSampleRate => s_Configuration.sampleRate;

        public static AudioConfiguration GetConfiguration()
        {
            return s_Configuration;
        }

        public static bool Reset(AudioConfiguration config)
        {
            if (!StandIn.AudioOutputDevice.Plugged)
            {
                LogOutputFailure();
                return false;
            }
            s_Configuration = config;
            return true;
        }

        // What Unity's engine logs when it finds no output device to initialize.
        internal static void LogOutputFailure() =>
            Debug.LogWarning("FMOD failed to initialize the output device.: \"Error initializing output device. \" (60)");
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The output device Unity's audio engine plays on, which the host unplugs and plugs.</summary>
    public static class AudioOutputDevice
    {
        static bool s_Plugged = true;

        // Unplugged, the engine loses its output and fails to initialize another (once); plugged, it stays down until Reset.
        public static bool Plugged
        {
            get => s_Plugged;
            set
            {
                if (s_Plugged && !value)
                {
                    AudioSettings.LogOutputFailure();
                }
                s_Plugged = value;
            }
        }
    }
}
