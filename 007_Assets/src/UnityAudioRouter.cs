using UnityEngine;

/// <summary>
/// Attach on the same GameObject as your AudioSource.
/// Intercepts Unity AudioSource PCM and sends it to an NAudioPcmOutput instance.
/// </summary>
public class UnityAudioRouter : MonoBehaviour
{
    public NAudioPcmOutput output;

    public void OnDestroy()
    {
    }

    /// <summary>
    /// Unity calls this from the audio thread. Unity still renders normal output;
    /// we silence it (zero the buffer) and forward samples to NAudio on Windows.
    /// </summary>
    void OnAudioFilterRead(float[] data, int channels)
    {
        if (output != null)
            output.PushSamples(data);

        // Silence Unity's own output so only NAudio playback remains.
        for (var i = 0; i < data.Length; ++i) data[i] = 0f;
    }
}
