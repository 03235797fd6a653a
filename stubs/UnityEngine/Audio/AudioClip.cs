// Stand-in for UnityEngine: AudioClip holding its samples in memory (GetData/SetData real, wrapping at the clip's end as Unity does).
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data;

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0)
            {
                throw new ArgumentException("Length of created clip must be larger than 0");
            }
            if (channels <= 0)
            {
                throw new ArgumentException("Number of channels in created clip must be greater than 0");
            }
            if (frequency <= 0)
            {
                throw new ArgumentException("Frequency in created clip must be greater than 0");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels],
                loadState = AudioDataLoadState.Loaded
            };
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            return GetData(data.AsSpan(), offsetSamples);
        }

        public bool GetData(Span<float> data, int offsetSamples)
        {
            if (!CheckRange(data.Length, offsetSamples))
            {
                return false;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_Data[(start + i) % m_Data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            return SetData(new ReadOnlySpan<float>(data), offsetSamples);
        }

        public bool SetData(ReadOnlySpan<float> data, int offsetSamples)
        {
            if (!CheckRange(data.Length, offsetSamples))
            {
                return false;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                m_Data[(start + i) % m_Data.Length] = data[i];
            }
            return true;
        }

        private bool CheckRange(int length, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= samples)
            {
                Debug.LogError("AudioClip: offsetSamples is out of range.");
                return false;
            }
            if (length > m_Data.Length)
            {
                Debug.LogError("AudioClip: data is longer than the clip.");
                return false;
            }
            return true;
        }
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        ACC = 1,
        AIFF = 2,
        IT = 10,
        MOD = 12,
        MPEG = 13,
        OGGVORBIS = 14,
        S3M = 17,
        WAV = 20,
        XM = 21,
        XMA = 22,
        VAG = 23,
        AUDIOQUEUE = 24
    }
}
