using UnityEngine;
using Xunit;

// Video recording for the host (J41): recorded frames are flipped upright only while the recording camera runs.
public class VideoRecordingTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheFullscreenFlipFollowsTheRecordingCamera(bool flipY)
    {
        UnityEngine.StandIn.Player.Reset();
        var cameraObject = new GameObject("Main Camera");
        cameraObject.SetActive(false);
        cameraObject.AddComponent<Camera>();
        var recording = cameraObject.AddComponent<VideoRecordingCamera>();
        recording.flipY = flipY;

        cameraObject.SetActive(true);
        UnityEngine.StandIn.Player.Frame(1f / 30f);
        UnityEngine.StandIn.Player.Frame(1f / 30f);

        Assert.Equal(flipY, Shader.IsKeywordEnabled(FullscreenFlypY.Keyword));

        recording.enabled = false;

        Assert.False(Shader.IsKeywordEnabled(FullscreenFlypY.Keyword));

        recording.enabled = true; // cancelled before its first frame: nothing of the recording is left behind
        recording.Cancel();
        UnityEngine.StandIn.Player.Frame(1f / 30f);
        Assert.False(Shader.IsKeywordEnabled(FullscreenFlypY.Keyword));
        Assert.Equal(1f, Time.timeScale);
    }
}
