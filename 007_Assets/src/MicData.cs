/*
 * Microphone selection and speech state for user audio input, including continuous-mode flags, an
 * optional requested next state, reading buffers, a processor and a five-band spectrum.
 * UserJustStartedSpeaking compares the current state with prevMicState, so it stays true until
 * prevMicState is updated to USER_SPEAKING.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MicData
{
    public string lastMicEndpointId;
    public string selectedMicrophone;
    public string selectedMicEndpointId = "";
    
    public MicState micState = MicState.WAIT_USER_START_SPEAKING;
    public MicState prevMicState = MicState.WAIT_USER_START_SPEAKING;
    public bool UserJustStartedSpeaking => prevMicState != MicState.USER_SPEAKING && micState == MicState.USER_SPEAKING;

    public bool continuousMode;
    public bool continuousUserSpeaking;
    public bool continuousMicMuted;
    public MicRequest? requestedNextMicState;
    
    public readonly ReadAudioData readAudioData = new ReadAudioData();
    public readonly UserAudioProcessor userAudioProcessor = new UserAudioProcessor();
    public float[] micSpectrum = new float[5];
    
    public enum MicState
    {
        NONE,
        WAIT_USER_START_SPEAKING,
        USER_SPEAKING
    }

}

/// <summary>
/// Recording state: which microphone is in use, its clip and sample rate, and a read cursor into
/// the clip's samples with buffers for copied data.
/// </summary>
public class ReadAudioData
{
    public static int CLIP_LENGTH_SEC = 4;
    
    public string recordingMicrophone;
    public AudioClip userMessageAudioClip;
    public int nextSampleIndexToRead;
    public float[] samplesArray;
    public int sampleRate;
    public List<float> samples = new ();
}
