using System;
using System.Runtime.InteropServices;

/// <summary>P/Invoke bindings for the native AudioAEC echo canceller.
///
/// The plugin is Windows-only: DllImport on another platform throws DllNotFoundException, so
/// callers that want graceful degradation should gate on Application.platform first.</summary>
public static class AudioAecPlugin
{
  /// <summary>
  /// Bound by the platform loader on the first call to an import below, not at class load, so a
  /// missing library only throws when an entry point is first used.
  /// </summary>
  public const string Lib = "AudioAEC";

  // Return codes.
  public const int OK = 0;
  /// <summary>
  /// Callers compare only against OK, so any non-zero value counts as failure, whether listed here
  /// or not.
  /// </summary>
  public const int E_NOT_SUPPORTED = -1;
  public const int E_MODEL = -2;
  public const int E_STATE = -3;
  public const int E_LOOPBACK = -4;

  /// <summary>Fixed network rate, both directions.</summary>
  public const int Rate = 16000;

  // Stats out-param layout; must match the native stats struct.
  [StructLayout(LayoutKind.Sequential)]
  public struct Stats
  {
    /// <summary>
    /// Field order and types fix the byte layout. Reordering, inserting, or widening an int to long
    /// shifts every later field the native side writes.
    /// </summary>
    public int running;
    public int delayMs;
    public int delayLocked;      // bool, 0 or 1
    public float erleDb;
    public float micLevelDb;
    public float outLevelDb;
    public float refLevelDb;
    public long framesProcessed;
    public long framesDropped;
    public float msPerFrame;
    public int refDriftMs;
    public int gatePercent;
    public int micDroppedMs;
  };

  // --- lifecycle ---

  /// <summary>Start the engine with the given model file and native mic rate.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_Start([MarshalAs(UnmanagedType.LPUTF8Str)] string modelPath, int micRate);

  /// <summary>Start with an externally fed reference via PushReference.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_StartWithExternalReference([MarshalAs(UnmanagedType.LPUTF8Str)] string modelPath, int micRate, int refRate);

  /// <summary>Push reference samples, used only with the external-reference start.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_PushReference(float[] samples, int count);

  /// <summary>Teardown.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern void AudioAEC_Stop();

  /// <summary>1 while the engine is running.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_IsRunning();

  // --- streams ---

  /// <summary>Push one mic chunk at the native mic rate.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_PushMic(float[] samples, int count);

  /// <summary>Drain cleaned 16 kHz mono samples into outBuf; returns the count copied.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_Read(float[] outBuf, int maxSamples);

  /// <summary>Drop buffered audio, state and counters without a model reload.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern void AudioAEC_Reset();

  /// <summary>
  /// EchoCanceller calls this only while running and returns an all-zero struct otherwise.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern void AudioAEC_GetStats(out Stats stats);

  /// <summary>
  /// Kept private: the raw pointer is only read through GetLastError below and is never freed on
  /// this side.
  /// </summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  private static extern IntPtr AudioAEC_GetLastError();

  /// <summary>Write the engine's recent audio covering the last `seconds` into dirPath.</summary>
  [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
  public static extern int AudioAEC_DumpRecent([MarshalAs(UnmanagedType.LPStr)] string dirPath, float seconds);

  /// <summary>Last failure text recorded by the engine. Returns "" when nothing is recorded.</summary>
  public static string GetLastError()
  {
    IntPtr p = AudioAEC_GetLastError();
    return p == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(p);
  }
};
