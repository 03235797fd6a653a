using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>Collects mono float audio and saves it as a 16-bit PCM WAV file in the configured folder.</summary>
public class LocalWavRecorder
{
  private string directory;
  private int sampleRate;
  private List<float> samples = new List<float>();

  public void Configure(string directory)
  {
    this.directory = directory;
  }

  public void StartRecording(int sampleRate)
  {
    this.sampleRate = sampleRate;
    samples = new List<float>();
  }

  public void AddFloats(float[] samples, int offset, int count)
  {
    for (var i = 0; i < count; i++)
      this.samples.Add(samples[offset + i]);
  }

  /// <summary>Writes the recording to directory/fileName; returns the path, or null when there is nothing to save.</summary>
  public async Task<string> StopAndSave(string fileName)
  {
    var recorded = samples;
    samples = new List<float>();
    if (string.IsNullOrEmpty(directory) || recorded.Count == 0 || sampleRate <= 0)
      return null;

    var path = Path.Combine(directory, fileName);
    var rate = sampleRate;
    try
    {
      await Task.Run(() => File.WriteAllBytes(path, ToWavConverter.Save(recorded, rate, 1)));
      return path;
    }
    catch (IOException e)
    {
      Debug.LogError($"LocalWavRecorder: saving {path} failed: {e.Message}");
      return null;
    }
  }
}
