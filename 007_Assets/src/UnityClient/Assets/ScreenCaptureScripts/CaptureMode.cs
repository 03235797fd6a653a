/// <summary>What the native capture session grabs: the screen, the webcam, or both.</summary>
public enum CaptureMode
{
    ScreenOnly,
    WebcamOnly,
    Both
}
