using UnityEngine;

/// <summary>
/// Speaker test chime: four rising notes, each a sine plus a quieter 2nd harmonic under a
/// square-root-of-sine envelope, peak ~0.25. It is pushed through the native speaker renderer, so a
/// test exercises the same output path as speech audio.
/// </summary>
public static class SpeakerTestTone
{
    /// <summary>
    /// The rate used when the renderer has to be started for the chime.
    /// </summary>
    private const int SampleRate = 48000;
    private static readonly float[] Notes = { 261.63f, 329.63f, 392.00f, 523.25f }; // C4 E4 G4 C5, one after another

    public static float[] Render(int sampleRate)
    {
        // Each note lasts a sixth of a second. At 48000 Hz that is 8000 samples per note and 32000
        // for the chime.
        var noteSamples = sampleRate / 6;
        var output = new float[Notes.Length * noteSamples];
        for (var n = 0; n < Notes.Length; n++)
        {
            for (var t = 0; t < noteSamples; t++)
            {
                // sin(pi·t/N) rises from 0 to 1 and back over a note. Its square root makes the
                // attack and release steeper.
                var envelope = Mathf.Pow(Mathf.Sin(t / (float)noteSamples * Mathf.PI), 0.5f) * 0.25f;
                var fundamental = Mathf.Sin(2f * Mathf.PI * Notes[n] * t / sampleRate);
                var harmonic = Mathf.Sin(2f * Mathf.PI * Notes[n] * 2f * t / sampleRate) * 0.15f;
                output[(n * noteSamples) + t] = (fundamental + harmonic) * envelope;
            }
        }
        return output;
    }

    /// <summary>
    /// Play through the character-audio speaker renderer. Not rendering or pointed at a different
    /// device: (re)start the renderer at the chime's own 48 kHz with the given session volume.
    /// Already rendering this device: leave the engine and volume alone and play at its live rate.
    /// </summary>
    public static void Play(string endpointId, float sessionVolume)
    {
        var target = endpointId ?? "";
        var alreadyRendering = NativeAudioRender.IsRendering && string.Equals(NativeAudioRender.ActiveEndpointId, target, System.StringComparison.Ordinal);
        // A running renderer's live rate is reused so the notes keep their pitch. A rate of 0 or
        // less falls back to 48000.
        var sampleRate = alreadyRendering && NativeAudioRender.ActiveSampleRate > 0 ? NativeAudioRender.ActiveSampleRate : SampleRate;
        if (!alreadyRendering)
        {
            // If the renderer will not start, the chime is dropped without a warning.
            if (!NativeAudioRender.Start(target, SampleRate, 1)) return;
            NativeAudioRender.SetSessionVolume(sessionVolume);
        }
        var chime = Render(sampleRate);
        var pushed = NativeAudioRender.Push(chime, chime.Length);
        // Push can accept fewer samples than given. The remainder is not played.
        if (pushed < chime.Length)
            Debug.LogWarning($"[SpeakerTestTone] queue full — chime truncated ({pushed}/{chime.Length})");
    }
}
