// Stand-in for UnityEngine: AudioSource keeping its clip and play state; as the audio clock advances (Player.AfterUpdate) it plays
// block by block: the clip's samples at the output rate in stereo go through the OnAudioFilterRead of the scripts on its GameObject,
// then to the mix (no device: no sound); the play position stops at the clip's end unless looping.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        private AudioClip m_Clip;
        private bool m_Playing;
        private bool m_Ticking;
        private double m_Position;
        private double m_Owed;
        private float[] m_Block = new float[0];
        private const int OutputChannels = 2; // the default speaker mode: stereo

        public bool loop { get; set; }
        public bool isPlaying => m_Playing;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (m_Clip == value)
                {
                    return;
                }
                Stop();
                m_Clip = value;
            }
        }

        public int timeSamples
        {
            get => (int)m_Position;
            set => m_Position = m_Clip == null ? 0 : Mathf.Clamp(value, 0, m_Clip.samples - 1);
        }

        public void Play()
        {
            if (m_Clip == null)
            {
                return;
            }
            if (m_Playing)
            {
                m_Position = 0;
            }
            m_Owed = m_Playing ? m_Owed : 0;
            m_Playing = true;
            if (!m_Ticking)
            {
                m_Ticking = true;
                Player.AfterUpdate += Tick;
            }
        }

        public void Stop()
        {
            m_Playing = false;
            m_Position = 0;
        }

        private void Tick()
        {
            if (this == null || !m_Playing)
            {
                m_Ticking = false;
                Player.AfterUpdate -= Tick;
                return;
            }
            if (!isActiveAndEnabled)
            {
                return;
            }
            int frames = AudioSettings.GetConfiguration().dspBufferSize;
            m_Owed += (double)Time.unscaledDeltaTime * AudioSettings.outputSampleRate;
            while (m_Playing && m_Owed >= frames)
            {
                m_Owed -= frames;
                MixBlock(frames);
            }
        }

        // One block of the audio thread: the clip's frames at the output rate (mono to both channels), then the filters.
        private void MixBlock(int frames)
        {
            if (m_Block.Length != frames * OutputChannels)
            {
                m_Block = new float[frames * OutputChannels];
            }
            var frame = new float[m_Clip.channels];
            double step = (double)m_Clip.frequency / AudioSettings.outputSampleRate;
            for (int i = 0; i < frames; i++)
            {
                Array.Clear(frame);
                if (m_Playing)
                {
                    m_Clip.GetData(frame, (int)m_Position);
                    m_Position += step;
                    if (m_Position >= m_Clip.samples)
                    {
                        if (loop)
                        {
                            m_Position %= m_Clip.samples;
                        }
                        else
                        {
                            Stop();
                        }
                    }
                }
                for (int c = 0; c < OutputChannels; c++)
                {
                    m_Block[i * OutputChannels + c] = frame[Math.Min(c, frame.Length - 1)];
                }
            }
            Messages.Send(gameObject, "OnAudioFilterRead", m_Block, OutputChannels);
        }
    }
}
