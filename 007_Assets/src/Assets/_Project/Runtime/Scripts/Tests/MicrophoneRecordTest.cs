/*
 * Records mono microphone audio to WAV files with the Space key. Start opens the microphone when a
 * device exists. While recording, each Update pulls new samples into readAudioData. Stopping reads
 * once more, writes Assets/Tests/mic_record_N.wav and clears the samples. OnDestroy stops the
 * microphone.
 */
using UnityEngine;

public class MicrophoneRecordTest : MonoBehaviour
{
    [SerializeField] private bool isRecording;
    public string microphoneEndpointId = "";
    
    private readonly UserAudioProcessor userAudioProcessor = new();
    private readonly ReadAudioData readAudioData = new();
    /// <summary>
    /// The counter restarts at 0 each session, so later runs overwrite earlier files with the same
    /// index.
    /// </summary>
    private int recordingIndex;

    private void Start()
    {
        if (Microphone.devices.Length == 0)
        {
            Debug.LogWarning("MicrophoneRecordTest: No microphone devices found.");
            return;
        }

        userAudioProcessor.EnsureMicrophoneStarted(readAudioData, microphoneEndpointId, AudioSettings.outputSampleRate);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        {
            if (isRecording)
            {
                StopRecordingAndSave();
            }
            else
            {
                StartRecording();
            }
        }

        if (isRecording)
        {
            userAudioProcessor.Read(readAudioData);
        }
    }

    private void StartRecording()
    {
        if (Microphone.devices.Length == 0)
        {
            Debug.LogWarning("MicrophoneRecordTest: No microphone devices found.");
            return;
        }

        // On failure isRecording stays false, so Update does not read.
        if (!userAudioProcessor.StartRead(readAudioData, microphoneEndpointId, AudioSettings.outputSampleRate))
        {
            Debug.LogWarning("MicrophoneRecordTest: Failed to start microphone.");
            return;
        }

        isRecording = true;
        Debug.Log("MicrophoneRecordTest: Recording started.");
    }

    private void StopRecordingAndSave()
    {
        // This last read runs before the flag is cleared, so samples that arrived since the last
        // Update are kept.
        userAudioProcessor.Read(readAudioData);
        isRecording = false;

        if (readAudioData.samples.Count == 0)
        {
            Debug.LogWarning("MicrophoneRecordTest: No samples recorded.");
            return;
        }

        byte[] wavData = ToWavConverter.Save(readAudioData.samples, readAudioData.sampleRate, 1);
        // File.WriteAllBytes throws if the Tests folder under the data path does not exist.
        string path = System.IO.Path.Combine(Application.dataPath + "/Tests/", $"mic_record_{recordingIndex}.wav");
        recordingIndex++;
        System.IO.File.WriteAllBytes(path, wavData);
        Debug.Log($"MicrophoneRecordTest: Saved {readAudioData.samples.Count} samples to {path}");

        // Clearing only happens after a save; the empty-sample path has nothing to clear.
        readAudioData.samples.Clear();
    }

    private void OnDestroy()
    {
        userAudioProcessor.StopMicrophone(readAudioData);
    }
}
