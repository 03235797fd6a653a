using System.Runtime.InteropServices;

// One detected face: a box normalized to the image (top-left origin) and the tracker's id for it.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FaceDetection
{
  public float x;
  public float y;
  public float w;
  public float h;
  public int trackId;
}
