using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J59: ScreenEdgeFade writes its vcam's live weight under the brain to the "_ScreenEdgeFade" global, and 0 once disabled.
public class AmbientSceneTests
{
    [Theory]
    [InlineData(20, 1f)] // its camera is the live one
    [InlineData(5, 0f)]  // another camera is live
    [InlineData(5, 1f, true)] // the live camera fades too: the other's zero does not reset it
    public void ScreenEdgeFadeFollowsItsCameraLiveWeight(int fadeCameraPriority, float expected, bool wideFades = false)
    {
        Player.Reset();
        var main = new GameObject("Main Camera");
        main.AddComponent<Camera>();
        main.AddComponent<CinemachineBrain>();
        var wide = new GameObject("Wide");
        wide.AddComponent<CinemachineCamera>().Priority = 10;
        if (wideFades) wide.AddComponent<ScreenEdgeFade>();
        var close = new GameObject("Close");
        close.SetActive(false);
        close.AddComponent<CinemachineCamera>().Priority = fadeCameraPriority;
        close.AddComponent<ScreenEdgeFade>();
        close.SetActive(true);

        Player.Frame(1f / 30f);
        Assert.Equal(expected, Shader.GetGlobalFloat("_ScreenEdgeFade"));

        close.SetActive(false);
        Assert.Equal(0f, Shader.GetGlobalFloat("_ScreenEdgeFade"));
    }
}
