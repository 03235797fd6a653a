using UnityEngine;
using Xunit;

// The character looks at the user's face from the webcam or the HID tracker (J60): the source choice and fallback.
public class UserFaceTrackingTests
{
    static (UserFace face, ScreenCaptureManager capture) Scene()
    {
        UnityEngine.StandIn.Player.Reset();
        var capture = new GameObject("ScreenCapture").AddComponent<ScreenCaptureManager>();
        capture.autoStart = false;
        var camera = new GameObject("Camera").AddComponent<Camera>();
        var go = new GameObject("UserFace");
        go.SetActive(false);
        var face = go.AddComponent<UserFace>();
        face.camera = camera;
        face.faceTrackerCameraOrigin = camera.transform;
        face.userFaceObject = new GameObject("UserFaceObject").transform;
        go.SetActive(true);
        UnityEngine.StandIn.Player.Frame(1f / 30f);
        return (face, capture);
    }

    [Fact]
    public void WebcamSourceTurnsCaptureFaceTrackingOnWhileEnabled()
    {
        var (face, capture) = Scene();
        Assert.Equal(FaceTrackingSource.Webcam, face.trackingSource);
        Assert.True(capture.enableFaceTracking);
        Assert.True(face.NeverGotUserFace);
        // No face yet: the head target sits at the camera.
        Assert.Equal(face.camera.transform.position, face.userFaceObject.position);

        face.enabled = false;
        Assert.False(capture.enableFaceTracking);
    }

    [Fact]
    public void HidSourceWithoutTrackerFallsBackToWebcam()
    {
        var (face, capture) = Scene();
        Assert.Null(HIDFaceTrackerManager.INSTANCE);

        face.trackingSource = FaceTrackingSource.HIDDevice;

        Assert.Equal(FaceTrackingSource.Webcam, face.trackingSource);
        Assert.True(capture.enableFaceTracking);
        // The fallback keeps retrying HID on later frames without losing the webcam.
        for (int i = 0; i < 120; i++) UnityEngine.StandIn.Player.Frame(1f / 30f);
        Assert.Equal(FaceTrackingSource.Webcam, face.trackingSource);
        Assert.True(capture.enableFaceTracking);
    }

    [Fact]
    public void ASecondHidTrackerManagerLeavesTheFirstTracking()
    {
        UnityEngine.StandIn.Player.Reset();
        var first = new GameObject("HIDFaceTracker").AddComponent<HIDFaceTrackerManager>();
        try
        {
            first.StartTracking();
            new GameObject("HIDFaceTracker (next scene)").AddComponent<HIDFaceTrackerManager>(); // destroys itself
            UnityEngine.StandIn.Player.Frame(1f / 30f);

            Assert.Same(first, HIDFaceTrackerManager.INSTANCE);
            Assert.True(first.IsTracking);
        }
        finally
        {
            Object.Destroy(first.gameObject);
            UnityEngine.StandIn.Player.Frame(1f / 30f);
        }
    }
}
