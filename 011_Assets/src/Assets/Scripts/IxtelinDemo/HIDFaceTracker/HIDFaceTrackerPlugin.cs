/*
 * Declares the managed bindings for a native face tracking library: a packed AmbientInfo struct
 * and cdecl entry points for setup, start and stop, status queries, tuning values and callback
 * registration. Callbacks hand over raw pointers that the receiving code marshals into structs
 * itself. Initialize takes only the debug callback, and the face and ambient callbacks are
 * registered through separate setters after it.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Pack = 1 removes padding, so objectCount sits at byte 0, brightness at byte 2 and temperature at
/// byte 6, for 10 bytes in all; the native data must match this layout exactly.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AmbientInfo
{
  public ushort objectCount;
  public float brightness;
  public float temperature;
}

public static class HIDFaceTrackerPlugin
{
  const string DllName = "HIDFaceTracker";

  /// <summary>
  /// The cdecl attribute lets native code call these delegates through plain function pointers.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void AmbientInfoCallback(IntPtr info);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void DebugCallback(IntPtr message);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void FaceTrackerCallback(IntPtr result);

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern int HIDFaceTracker_Initialize(DebugCallback debugCallback);

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern void HIDFaceTracker_Shutdown();

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern int HIDFaceTracker_IsDeviceConnected();

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern int HIDFaceTracker_Start();

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern void HIDFaceTracker_Stop();

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern int HIDFaceTracker_IsRunning();

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern void HIDFaceTracker_SetFaceTrackerCallback(FaceTrackerCallback callback);

  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern void HIDFaceTracker_SetAmbientInfoCallback(AmbientInfoCallback callback);

  /// <summary>
  /// The confidence is a byte; the manager scales its 0-1 setting by 255 before calling this.
  /// </summary>
  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern void HIDFaceTracker_SetMinConfidence(byte confidence);

  /// <summary>
  /// The interval is in milliseconds.
  /// </summary>
  [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
  public static extern void HIDFaceTracker_SetReconnectInterval(uint intervalMs);
}
