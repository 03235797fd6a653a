// Stand-in for UnityEngine: AudioSettings with an output rate and a configuration that Reset applies; no audio device.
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
            s_Configuration = config;
            return true;
        }
    }
}
