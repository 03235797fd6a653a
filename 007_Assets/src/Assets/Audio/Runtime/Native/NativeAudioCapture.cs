/*
 * Wraps AudioCapturePlugin behind a platform check, so off Windows and macOS every member returns
 * false or zero or does nothing instead of reaching the native library. Start begins loopback
 * capture for a process id and logs the native error on failure. Read is then polled to fill a
 * caller's buffer, and Stop or Dispose ends capture.
 */
using UnityEngine;
using System;

public class NativeAudioCapture : IDisposable
{
  public static bool IsSupported
  {
    get
    {
      // On other platforms this plugin is a no-op; touching it would throw
      // DllNotFoundException.
      var p = Application.platform;
      return p == RuntimePlatform.WindowsEditor
          || p == RuntimePlatform.WindowsPlayer
          || p == RuntimePlatform.OSXEditor
          || p == RuntimePlatform.OSXPlayer;
    }
  }

  public bool IsCapturing
  {
    get => IsSupported && AudioCapturePlugin.AudioCapture_IsCapturing() != 0;
  }

  public int SampleRate
  {
    get => IsSupported ? AudioCapturePlugin.AudioCapture_GetSampleRate() : 0;
  }

  public bool Start(uint pid)
  {
    if (!IsSupported)
    {
      Debug.LogWarning("[NativeAudioCapture] Not supported on this platform.");
      return false;
    }

    int rc = AudioCapturePlugin.AudioCapture_StartProcessLoopback(pid);
    // A nonzero code is logged as eight hex digits, so a negative code such as -1 shows as
    // 0xFFFFFFFF.
    if (rc != 0)
    {
      Debug.LogError($"[NativeAudioCapture] Start failed 0x{(uint)rc:X8}: {AudioCapturePlugin.GetLastError()}");
      return false;
    }
    return true;
  }

  public int Read(float[] buf)
  {
    // The whole buffer length is the read limit, so the buffer size sets how much one call can
    // take.
    if (!IsSupported || buf == null || buf.Length == 0)
      return 0;

    return AudioCapturePlugin.AudioCapture_Read(buf, buf.Length);
  }

  public void Stop()
  {
    if (IsSupported)
      AudioCapturePlugin.AudioCapture_Stop();
  }

  public void Dispose() => Stop();
}
