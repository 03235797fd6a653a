using System;
using UnityEngine;

/// <summary>
/// Reads the user's microphone into <see cref="ReadAudioData"/>. On Windows it captures through
/// NativeAudioMic (endpoint ids); elsewhere through Unity's Microphone recording into a looping clip.
/// </summary>
public class UserAudioProcessor
{
    private static bool UseNativeMic => Application.platform == RuntimePlatform.WindowsPlayer
                                        || Application.platform == RuntimePlatform.WindowsEditor;

    private bool nativeStarted;
    private string nativeEndpointId;
    private readonly float[] nativeBuffer = new float[4096];

    /// <summary>Starts the microphone, or restarts it on another endpoint. True when it is running.</summary>
    public bool EnsureMicrophoneStarted(ReadAudioData d, string endpointId, int outputSampleRate)
    {
        endpointId ??= "";
        if (UseNativeMic)
        {
            if (nativeStarted && nativeEndpointId == endpointId && NativeAudioMic.IsCapturing && !NativeAudioMic.WasDeviceLost)
                return true;
            NativeAudioMic.Stop();
            nativeStarted = NativeAudioMic.Start(endpointId);
            nativeEndpointId = endpointId;
            if (nativeStarted)
                d.sampleRate = NativeAudioMic.SampleRate;
            return nativeStarted;
        }

        string device = Array.IndexOf(Microphone.devices, endpointId) >= 0
            ? endpointId
            : Microphone.devices.Length > 0 ? Microphone.devices[0] : null;
        if (device == null)
            return false;
        if (d.recordingMicrophone == device && d.userMessageAudioClip != null && Microphone.IsRecording(device))
            return true;

        StopMicrophone(d);
        AudioClip clip = Microphone.Start(device, true, ReadAudioData.CLIP_LENGTH_SEC, outputSampleRate);
        if (clip == null)
            return false;
        d.recordingMicrophone = device;
        d.userMessageAudioClip = clip;
        d.sampleRate = clip.frequency;
        d.nextSampleIndexToRead = Microphone.GetPosition(device);
        return true;
    }

    /// <summary>Starts a fresh read: what was captured before is dropped. False when there is no microphone.</summary>
    public bool StartRead(ReadAudioData d, string endpointId, int outputSampleRate)
    {
        if (!EnsureMicrophoneStarted(d, endpointId, outputSampleRate))
            return false;
        Read(d);
        d.samples.Clear();
        return true;
    }

    /// <summary>Appends the samples captured since the last read to <c>d.samples</c>.</summary>
    public void Read(ReadAudioData d)
    {
        if (UseNativeMic)
        {
            if (!nativeStarted)
                return;
            d.sampleRate = NativeAudioMic.SampleRate;
            int read;
            while ((read = NativeAudioMic.Read(nativeBuffer, nativeBuffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                    d.samples.Add(nativeBuffer[i]);
            }
            return;
        }

        AudioClip clip = d.userMessageAudioClip;
        if (clip == null || d.recordingMicrophone == null)
            return;
        int position = Microphone.GetPosition(d.recordingMicrophone);
        int count = (position - d.nextSampleIndexToRead + clip.samples) % clip.samples;
        if (count <= 0)
            return;
        if (d.samplesArray == null || d.samplesArray.Length != count)
            d.samplesArray = new float[count];
        // the clip loops: GetData wraps at its end
        clip.GetData(d.samplesArray, d.nextSampleIndexToRead);
        d.samples.AddRange(d.samplesArray);
        d.nextSampleIndexToRead = position;
        d.sampleRate = clip.frequency;
    }

    public void StopMicrophone(ReadAudioData d)
    {
        if (UseNativeMic)
        {
            NativeAudioMic.Stop();
            nativeStarted = false;
            return;
        }

        if (d.recordingMicrophone != null)
            Microphone.End(d.recordingMicrophone);
        d.recordingMicrophone = null;
        d.userMessageAudioClip = null;
        d.nextSampleIndexToRead = 0;
    }
}
