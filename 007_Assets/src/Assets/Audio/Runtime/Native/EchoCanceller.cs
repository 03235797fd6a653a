using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

/// <summary>In-process acoustic echo cancellation: the native AudioAEC plugin wrapped in a
/// Start/Stop shape.
///
/// Push takes mic chunks at the mic rate announced at Start; Drain hands back 16 kHz mono.
///
/// Failure is non-fatal by design: anything wrong (not Windows, DLL missing, model file
/// missing, start refused) leaves Running false and sets DegradedToPassthrough so callers can
/// fall back to passthrough.</summary>
public sealed class EchoCanceller : IDisposable
{
  /// <summary>Network rate, both directions.</summary>
  public const int OutputRate = AudioAecPlugin.Rate;

  /// <summary>
  /// Checked before any plugin call because the DLL exists only on Windows; the editor counts as
  /// Windows too.
  /// </summary>
  public static bool IsSupported
  {
    get
    {
      RuntimePlatform platform = Application.platform;
      return platform == RuntimePlatform.WindowsPlayer
          || platform == RuntimePlatform.WindowsEditor;
    }
  }

  public bool Running { get; private set; }

  /// <summary>True once Start has failed after attempting: Push/Drain are no-ops and callers
  /// should fall back to passthrough. False also before any attempt.</summary>
  public bool DegradedToPassthrough { get; private set; }

  /// <summary>Last start error text, "" when none.</summary>
  public string LastError { get; private set; } = "";

  /// <summary>Model file path under StreamingAssets/localvqe.</summary>
  public static string ModelPath =>
      Path.Combine(Application.streamingAssetsPath, "localvqe", "localvqe-v1.2-t3-fp32.onnx");

  /// <summary>Start the engine at the given mic rate. Returns true when running. Failure
  /// paths - not Windows (no warning), model missing, DLL missing or start rejected - set
  /// LastError and DegradedToPassthrough and return false.</summary>
  public bool Start(int micSampleRate)
  {
    // Cleared first so a retry after a failed Start does not carry the previous error or degraded
    // flag.
    LastError = "";
    DegradedToPassthrough = false;

    if (!IsSupported)
    {
      LastError = "echo cancellation is Windows-only";
      DegradedToPassthrough = true;
      return false;
    }

    string modelPath = ModelPath;
    if (!File.Exists(modelPath))
    {
      LastError = "echo-cancellation model not found at " + modelPath;
      DegradedToPassthrough = true;
      Debug.LogWarning("[EchoCanceller] " + LastError);
      return false;
    }

    int rc;
    // The import binds on first call, so a missing DLL surfaces here as DllNotFoundException.
    // Other exceptions propagate to the caller.
    try
    {
      rc = AudioAecPlugin.AudioAEC_Start(modelPath, micSampleRate);
    }
    catch (DllNotFoundException e)
    {
      LastError = "AudioAEC.dll missing (" + e.Message + ")";
      DegradedToPassthrough = true;
      Debug.LogWarning("[EchoCanceller] " + LastError);
      return false;
    }

    if (rc != AudioAecPlugin.OK)
    {
      LastError = $"start failed ({rc}): {AudioAecPlugin.GetLastError()}";
      DegradedToPassthrough = true;
      Debug.LogWarning("[EchoCanceller] " + LastError);
      return false;
    }

    Running = true;
    Debug.Log($"[EchoCanceller] running: mic {micSampleRate} Hz -> {OutputRate} Hz");
    return true;
  }

  /// <summary>Stop the engine; idempotent, safe before Start and after a failed Start.</summary>
  public void Stop()
  {
    // Only a successful Start sets Running, so Stop after a failed Start never touches the DLL.
    if (!Running) return;
    Running = false;
    try
    {
      AudioAecPlugin.AudioAEC_Stop();
    }
    catch (DllNotFoundException) { } // nothing running can be left
  }

  /// <summary>Drop the engine's buffered audio, state and counters without a model reload.
  /// No-op when not running.</summary>
  public void Reset()
  {
    if (Running)
      AudioAecPlugin.AudioAEC_Reset();
  }

  /// <summary>Push one mic chunk. No-op before Start or after Stop.</summary>
  public void Push(float[] samples, int count)
  {
    if (!Running || samples == null || count <= 0)
      return;

    AudioAecPlugin.AudioAEC_PushMic(samples, count);
  }

  /// <summary>Drain as much cleaned 16 kHz audio as is ready right now and append it to
  /// `into`. Returns the count appended.</summary>
  public int Drain(List<float> into)
  {
    if (!Running)
      return 0;

    int total = 0;
    int n;
    // A full chunk (n == 4096) means more may be waiting, so read again; a short chunk ends the
    // loop. With 10000 samples ready this takes three reads: 4096, 4096, 1808.
    while ((n = AudioAecPlugin.AudioAEC_Read(drain, drain.Length)) > 0)
    {
      for (int i = 0; i < n; i++)
        into.Add(drain[i]);
      total += n;
      if (n < drain.Length)
        break; // drained fully
    }
    return total;
  }

  public AudioAecPlugin.Stats GetStats()
  {
    // default(Stats) is all zeros, so running, delay and counters all read 0.
    if (!Running) return default; // all-zero when stopped
    AudioAecPlugin.AudioAEC_GetStats(out var stats);
    return stats;
  }

  /// <summary>Dump the engine's recent audio to persistentDataPath/aec-dumps.</summary>
  public bool DumpRecent(float seconds = 20f)
  {
    if (!Running) return false;

    string dir = Path.Combine(Application.persistentDataPath, "aec-dumps");
    // CreateDirectory is a no-op when the folder already exists.
    Directory.CreateDirectory(dir);

    int rc = AudioAecPlugin.AudioAEC_DumpRecent(dir, seconds);
    if (rc != AudioAecPlugin.OK)
    {
      Debug.LogWarning($"[EchoCanceller] dump failed: {AudioAecPlugin.GetLastError()}");
      return false;
    }

    Debug.Log($"[EchoCanceller] dumped recent audio to {dir}");
    return true;
  }

  public void Dispose() => Stop();

  /// <summary>Reusable out-chunk for Drain: ~256 ms of 16 kHz per call.</summary>
  private float[] drain = new float[4096];
}
