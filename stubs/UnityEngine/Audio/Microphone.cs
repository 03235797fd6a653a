// Stand-in for UnityEngine: Microphone with one recording device. Recording writes into the looping clip as real time
// passes: silence, or the samples given to StandIn.MicrophoneInput.Say (what the user says next), which the native
// microphone (the AudioCapture stand-in, on Windows) hears too.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class Microphone
    {
        const string Device = "Stand-in Microphone";
        static AudioClip s_Clip;
        static Stopwatch s_Clock;
        static long s_Written;

        public static string[] devices => new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!string.IsNullOrEmpty(deviceName) && deviceName != Device)
            {
                Debug.LogError("Microphone: no recording device " + deviceName);
                return null;
            }
            s_Clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            s_Clock = Stopwatch.StartNew();
            s_Written = 0;
            return s_Clip;
        }

        public static void End(string deviceName) => s_Clip = null;

        public static bool IsRecording(string deviceName) => s_Clip != null && (string.IsNullOrEmpty(deviceName) || deviceName == Device);

        // The recording's clock, in samples: where what is said now starts.
        internal static long Now => s_Clip == null ? 0 : (long)(s_Clock.Elapsed.TotalSeconds * s_Clip.frequency);

        public static int GetPosition(string deviceName)
        {
            if (!IsRecording(deviceName))
            {
                return 0;
            }
            long now = (long)(s_Clock.Elapsed.TotalSeconds * s_Clip.frequency);
            var chunk = new float[Math.Min(now - s_Written, s_Clip.samples)];
            StandIn.MicrophoneInput.Record(chunk, s_Clip.frequency, now - chunk.Length);
            s_Clip.SetData(chunk, (int)((now - chunk.Length) % s_Clip.samples));
            s_Written = now;
            return (int)(now % s_Clip.samples);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>What the stand-in microphone records next (after it, silence again).</summary>
    public static class MicrophoneInput
    {
        static float[] s_Speech;
        static int s_Rate;
        static long s_Start;

        public static void Say(float[] samples, int sampleRate)
        {
            lock (typeof(MicrophoneInput))
            {
                (s_Speech, s_Rate, s_Start) = (samples, sampleRate, Microphone.Now);
            }
            AudioMic_StandInSay(samples, samples?.Length ?? 0, sampleRate);
        }

        [DllImport("AudioCapture")] static extern void AudioMic_StandInSay(float[] samples, int count, int rate);
        [DllImport("AudioCapture")] static extern int AudioMic_StandInSpeaking();

        /// <summary>True while said samples are still to be recorded (by whichever microphone records).</summary>
        public static bool Speaking => s_Speech != null && (Microphone.IsRecording(null) || AudioMic_StandInSpeaking() != 0);

        // Fills `into` (at `frequency`, from recording sample `first`) with what was said from the moment it was said,
        // nearest-sample resampled; silence before and after.
        internal static void Record(float[] into, int frequency, long first)
        {
            lock (typeof(MicrophoneInput))
            {
                for (int i = (int)Math.Max(0, s_Start - first); i < into.Length && s_Speech != null; i++)
                {
                    long source = (first + i - s_Start) * s_Rate / frequency;
                    if (source >= s_Speech.Length)
                    {
                        s_Speech = null;
                        break;
                    }
                    into[i] = s_Speech[source];
                }
            }
        }
    }
}
