/*
 * Declares the P/Invoke entry points of the native AudioCapture library for per-process WASAPI
 * loopback capture: start on a process id, poll Read for float samples, query capture state and
 * sample rate, then Stop. Only GetLastError wraps a native call, turning its returned string
 * pointer into a managed string.
 */
using System;
using System.Runtime.InteropServices;

public static class AudioCapturePlugin
{
  /// <summary>
  /// Every import below binds to this library name and sets no calling convention of its own.
  /// </summary>
  private const string DLL = "AudioCapture";

  // ============================================================
  // 1. 核心 API（WASAPI Process Loopback）
  // ============================================================

  // 启动【进程级 Loopback】
  [DllImport(DLL)]
  public static extern int AudioCapture_StartProcessLoopback(uint pid);

  // 读取音频（返回：本次实际读到的 Float 样本数）
  [DllImport(DLL)]
  public static extern int AudioCapture_Read(
      [Out] float[] buf,
      int maxSamples
  );

  // 停止捕获
  [DllImport(DLL)]
  public static extern void AudioCapture_Stop();

  // ============================================================
  // 2. 状态查询
  // ============================================================

  // 是否正在捕获
  [DllImport(DLL)]
  public static extern int AudioCapture_IsCapturing();

  // 获取采样率
  [DllImport(DLL)]
  public static extern int AudioCapture_GetSampleRate();

  // 获取最后一次错误信息
  [DllImport(DLL)]
  private static extern IntPtr AudioCapture_GetLastError();

  // ============================================================
  // 3. 错误处理（C# 封装）
  // ============================================================
  public static string GetLastError()
  {
    // PtrToStringAnsi returns null for a null pointer, so the ?? turns "nothing recorded" into an
    // empty string.
    return Marshal.PtrToStringAnsi(AudioCapture_GetLastError()) ?? string.Empty;
  }
};
