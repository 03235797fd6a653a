using System;
using System.Runtime.InteropServices;

// One frame of the native face tracker: detectionCount FaceDetection structs at detections.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FaceTrackerResult
{
  public ulong frameId;
  public float inferenceMs;
  public uint detectionCount;
  public IntPtr detections;
}
