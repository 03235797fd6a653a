/*
 * Supplies zero-filled audio for a given sample rate and duration, caching the last array.
 */
using UnityEngine;

public class SilenceBuffer {
    private const int DEFAULT_SAMPLE_RATE = 24000;

    private float[] _cachedSilence;
    private int _cachedSampleRate;
    private float _cachedDuration;

    public float[] Get(int sampleRate, float duration = 1.0f) {
        if (sampleRate <= 0) {
            sampleRate = DEFAULT_SAMPLE_RATE;
        }

        // Repeated calls with the same arguments return the same shared array instance.
        if (_cachedSilence != null && 
            _cachedSampleRate == sampleRate && 
            Mathf.Approximately(_cachedDuration, duration)) {
            return _cachedSilence;
        }

        // For example, 24000 Hz and 1.5 s give 36000 samples; CeilToInt rounds any fraction up.
        _cachedSilence = new float[Mathf.CeilToInt(duration * sampleRate)];
        _cachedSampleRate = sampleRate;
        _cachedDuration = duration;
        
        return _cachedSilence;
    }
}
