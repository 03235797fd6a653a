using System;

/// <summary>
/// Tells music from speech in captured audio by its loudness contour: speech pauses between syllables
/// and words, so many of its 20 ms frames are far below the window's mean level; music keeps a steady level.
/// The verdict is the share of such low-energy frames per 2 s window, smoothed over windows.
/// </summary>
public class MusicSpeechClassifier
{
    private const float FrameSec = 0.02f;
    private const int WindowFrames = 100;
    // below this mean RMS the window is silence and says nothing
    private const float SilenceRms = 0.003f;
    // low-energy frame share at or below which a window is fully music, and at or above which it is speech
    private const float MusicLowEnergyShare = 0.15f;
    private const float SpeechLowEnergyShare = 0.45f;
    private const float Smoothing = 0.3f;

    private readonly float[] frameRms = new float[WindowFrames];
    private int frameCount;
    private double frameEnergy;
    private int frameSamples;
    private int frameLength;

    public bool IsMusic => HasVerdict && MusicConfidence >= 0.5f;
    public float MusicConfidence { get; private set; }
    public bool HasVerdict { get; private set; }

    public void Reset()
    {
        frameCount = 0;
        frameEnergy = 0;
        frameSamples = 0;
        MusicConfidence = 0f;
        HasVerdict = false;
    }

    public void Feed(float[] mono, int sampleRate)
    {
        if (mono == null || sampleRate <= 0)
            return;
        frameLength = Math.Max(1, (int)(sampleRate * FrameSec));
        for (int i = 0; i < mono.Length; i++)
        {
            frameEnergy += (double)mono[i] * mono[i];
            if (++frameSamples < frameLength)
                continue;
            frameRms[frameCount++] = (float)Math.Sqrt(frameEnergy / frameSamples);
            frameEnergy = 0;
            frameSamples = 0;
            if (frameCount == WindowFrames)
            {
                ClassifyWindow();
                frameCount = 0;
            }
        }
    }

    private void ClassifyWindow()
    {
        float mean = 0f;
        for (int i = 0; i < WindowFrames; i++)
            mean += frameRms[i];
        mean /= WindowFrames;
        if (mean < SilenceRms)
            return;

        int lowFrames = 0;
        for (int i = 0; i < WindowFrames; i++)
        {
            if (frameRms[i] < 0.5f * mean)
                lowFrames++;
        }
        float lowShare = lowFrames / (float)WindowFrames;
        float score = Math.Clamp((SpeechLowEnergyShare - lowShare) / (SpeechLowEnergyShare - MusicLowEnergyShare), 0f, 1f);
        MusicConfidence = HasVerdict ? MusicConfidence + (score - MusicConfidence) * Smoothing : score;
        HasVerdict = true;
    }
}
