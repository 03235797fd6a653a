/*
 * Records a debug conversation as numbered WAV files. StartSession creates a timestamped folder
 * and two LocalWavRecorder instances, one for user audio and one for character audio. Each Start
 * call bumps a shared turn counter, the Add calls append samples only while that side is
 * recording, and each End call saves the turn as NNN_user.wav or NNN_character.wav. EndSession
 * closes any open recordings and clears the session so a new one can start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class AudioSessionRecorder
{
  private string sessionDir;
  private int turnCounter;

  private LocalWavRecorder userRecorder;
  private LocalWavRecorder characterRecorder;

  private bool isUserRecording;
  private bool isCharacterRecording;
  /// <summary>
  /// Scratch array reused across AddUserAudio calls; it grows to the largest chunk seen and never
  /// shrinks.
  /// </summary>
  private float[] userTemp = null;

  public bool IsSessionActive => sessionDir != null;

  public void StartSession(string basePath = null)
  {
    if (IsSessionActive)
      return;
    if (string.IsNullOrEmpty(basePath))
      basePath = Path.Combine(Application.dataPath, "Generated", "DebugConversations");

    var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
    sessionDir = Path.Combine(basePath, timestamp);
    Directory.CreateDirectory(sessionDir);

    turnCounter = 0;

    userRecorder = new LocalWavRecorder();
    userRecorder.Configure(sessionDir);
    characterRecorder = new LocalWavRecorder();
    characterRecorder.Configure(sessionDir);

    isUserRecording = false;
    isCharacterRecording = false;

    Debug.Log("Session started at: " + sessionDir);
  }

  public void EndSession()
  {
    if (!IsSessionActive)
      return;

    if (isUserRecording)
      EndUserAudio();

    if (isCharacterRecording)
      EndCharacterAudio();

    // The End calls return at their first await, after each save has already started, so nulling
    // the fields here does not stop those saves.
    sessionDir = null;
    userRecorder = null;
    characterRecorder = null;
  }

  public void StartUserAudio(int sampleRate)
  {
    if (!IsSessionActive || isUserRecording)
      return;

    // The counter is shared with the character side, and the file name reads it when the turn
    // ends, so alternating turns save as 001_user, 002_character, 003_user.
    turnCounter++;
    isUserRecording = true;

    userRecorder.StartRecording(sampleRate);
  }

  public void AddUserAudio(List<float> samples)
  {
    if (!IsSessionActive || !isUserRecording)
      return;
    var c = samples.Count;
    if (c <= 0)
      return;

    // CopyTo needs room for only c values, so after a 1024-sample chunk, a 960-sample chunk reuses
    // the same array.
    if (userTemp == null || userTemp.Length < c)
      userTemp = new float[c];
    samples.CopyTo(userTemp);
    userRecorder.AddFloats(userTemp, 0, c);
  }

  public async void EndUserAudio()
  {
    if (!IsSessionActive || !isUserRecording)
      return;

    // Cleared before the await, so AddUserAudio ignores further chunks at once.
    isUserRecording = false;

    var fileName = $"{turnCounter:D3}_user.wav";
    var path = await userRecorder.StopAndSave(fileName);
    if (!string.IsNullOrEmpty(path)) Debug.Log($"Session saved {fileName}");
  }

  public void StartCharacterAudio(int sampleRate)
  {
    if (!IsSessionActive || isCharacterRecording)
      return;

    turnCounter++;
    isCharacterRecording = true;

    characterRecorder.StartRecording(sampleRate);
  }

  public void AddCharacterAudio(float[] samples, int samplesLength)
  {
    if (!IsSessionActive || !isCharacterRecording)
      return;

    if (samples == null || samplesLength == 0)
      return;

    characterRecorder.AddFloats(samples, 0, samplesLength);
  }

  public void AddCharacterAudio(float[] samples)
  {
    AddCharacterAudio(samples, samples.Length);
  }

  public async void EndCharacterAudio()
  {
    if (!IsSessionActive || !isCharacterRecording)
      return;

    isCharacterRecording = false;

    var fileName = $"{turnCounter:D3}_character.wav";
    var path = await characterRecorder.StopAndSave(fileName);
    if (!string.IsNullOrEmpty(path)) Debug.Log($"Session saved {fileName}");
  }
}
