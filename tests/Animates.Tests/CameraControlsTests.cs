using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J61: the lazy-follow camera holds still while its target roams inside the rest zone and catches up
// on X only after the target has stayed outside it for the catch-up delay.
public class CameraControlsTests
{
    [Theory]
    [InlineData(0.4f, 3f, 0f)]   // inside the 0.6 rest zone: the camera keeps framing the start
    [InlineData(1.5f, 1.5f, 0f)] // outside, but before the 2 s delay: still waiting
    [InlineData(1.5f, 6f, 1.5f)] // outside past the delay: caught up on X
    public void LazyFollowCatchesUpOnlyAfterTheDelay(float targetMoveX, float seconds, float expectedCameraMoveX)
    {
        Player.Reset();
        var main = new GameObject("Main Camera");
        main.AddComponent<Camera>();
        main.AddComponent<CinemachineBrain>();
        var target = new GameObject("Hips").transform;
        target.position = new Vector3(0f, 1f, 0f);
        var vcamGo = new GameObject("Vcam");
        vcamGo.SetActive(false);
        vcamGo.transform.position = new Vector3(0f, 1.5f, 3f);
        var vcam = vcamGo.AddComponent<CinemachineCamera>();
        vcam.Follow = target;
        vcamGo.AddComponent<CinemachineLazyFollowExtension>();
        vcamGo.SetActive(true);
        Player.Frame(1f / 30f);
        Player.Frame(1f / 30f);

        target.position += new Vector3(targetMoveX, 0.3f, 0f);
        for (float t = 0f; t < seconds; t += 1f / 30f)
            Player.Frame(1f / 30f);

        Assert.Equal(expectedCameraMoveX, main.transform.position.x, 2);
        Assert.Equal(1.5f, main.transform.position.y, 3); // Y stays locked
    }
}
