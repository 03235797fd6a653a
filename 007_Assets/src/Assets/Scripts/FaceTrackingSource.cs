public enum FaceTrackingSource
{
    Webcam,
    HIDDevice
}
