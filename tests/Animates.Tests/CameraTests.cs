using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using Xunit;

// J39: switching the active camera enables one virtual camera and its volume; an immediate switch cuts for one frame.
public class CameraTests
{
    [Fact]
    public void ChangeActiveLeavesOneCameraAndItsVolumeLive()
    {
        Player.Reset();
        var main = new GameObject("Main Camera") { tag = "MainCamera" };
        main.AddComponent<Camera>();
        var brain = main.AddComponent<CinemachineBrain>();
        brain.DefaultBlend.Style = CinemachineBlendDefinition.Styles.EaseInOut;
        var cams = new CinemachineVirtualCameraBase[3];
        for (int i = 0; i < cams.Length; i++)
        {
            var go = new GameObject("Cam" + i);
            cams[i] = go.AddComponent<CinemachineCamera>();
            go.AddComponent<Volume>();
        }
        var host = new GameObject("Cameras");
        host.SetActive(false);
        var controller = host.AddComponent<ActiveCameraController>().Field("cameras", cams);
        host.SetActive(true);
        Player.Frame(1f / 30f);
        Assert.Same(cams[0], brain.ActiveVirtualCamera);

        controller.ChangeActive(2, immediate: true);
        Assert.Equal(CinemachineBlendDefinition.Styles.Cut, brain.DefaultBlend.Style);
        Player.Frame(1f / 30f);
        Assert.Same(cams[2], brain.ActiveVirtualCamera);
        Assert.Equal(2, controller.currentCameraIndex);
        Assert.Equal(new[] { false, false, true }, System.Array.ConvertAll(cams, c => c.GetComponent<Volume>().enabled));
        Assert.Equal(CinemachineBlendDefinition.Styles.EaseInOut, brain.DefaultBlend.Style);
    }
}
