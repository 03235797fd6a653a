/*
 * Wraps a CharacterStreamingAudio in the ICharacterAudioPlayer interface. Awake creates the
 * streaming object, Update ticks it every frame, and start, append, interrupt and finished calls
 * are passed straight to it. The audio source comes from the inspector and is only handed over
 * when StartPlay runs.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Assertions;

public class UnityCharacterAudioPlayer : MonoBehaviour, ICharacterAudioPlayer
{
    public int SampleRate { get; private set; }

    public AudioSource audioSource;
    public CharacterStreamingAudio streamingAudio;

    void Awake()
    {
        streamingAudio = new CharacterStreamingAudio();
    }

    void Update()
    {
        streamingAudio.Tick();
    }


    public void StartPlay(
        NativeArray<float> audioSamples,
        int sampleRate,
        bool isLast = false)
    {
        // This keeps the rate of the latest StartPlay; AppendSamples leaves it unchanged.
        SampleRate = sampleRate;
        streamingAudio.InitAndPlay(audioSource, audioSamples, sampleRate);
    }

    public void AppendSamples(NativeArray<float> audioSamples, bool isLast = false)
    {
        streamingAudio.AppendSamples(audioSamples);
    }

    public void Interrupt()
    {
        streamingAudio.Stop();
    }

    public bool IsFinished()
    {
        return streamingAudio.IsFinished();
    }

    public float RemainingTimeSec
    {
        get
        {
            // Returns -1 as a sentinel while streamingAudio is null, for example before Awake has
            // run.
            return streamingAudio?.RemainingSec ?? -1f;
        }
    }
    public double? TotalPlayedSeconds
    {
        get
        {
            return null;
        }
    }
}
