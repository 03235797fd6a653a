// Stand-in for UnityEngine: AudioSource keeping its clip and play state; the play position advances each frame (Player.AfterUpdate) and stops at the clip's end unless looping. No sound.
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
            m_Position += (double)Time.unscaledDeltaTime * m_Clip.frequency;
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
    }
}
