using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J70: the frame-time HUD placed in a scene turns on inference timing and shows fps and the inference ms it reads.
public class FrameTimeHudTests
{
    [Fact]
    public void HudShowsFpsAndInferenceTimesEveryInterval()
    {
        Player.Reset();
        var hud = new GameObject("FrameTimeCounter");
        hud.SetActive(false);
        TMP_Text Text(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();
        TMP_Text fps = Text("Fps"), avg = Text("Avg"), max = Text("Max"), inference = Text("Inference"), between = Text("InBetween");
        var data = new GameObject("Performance").AddComponent<InferenceData>();
        data.animationMs = 12.34f;
        data.isAnimationRolloutActive = true;
        var active = new Color(0.6f, 0.9f, 0.6f);
        hud.AddComponent<FrameTimeCounter>()
            .Field("fpsText", fps).Field("avgText", avg).Field("maxText", max)
            .Field("inferenceText", inference).Field("inbetweenInferenceText", between)
            .Field("inferenceData", data).Field("activeRolloutColor", active);
        hud.SetActive(true);
        Assert.True(data.isTimingEnabled);

        for (int i = 0; i < 4; i++)
            Player.Frame(1f / 30f);

        Assert.Equal("30 fps", fps.text);
        Assert.Equal("12.3 ms", inference.text);
        Assert.Equal(active, inference.color);
        Assert.Equal("N/A", between.text);
        Assert.EndsWith(" ms", avg.text);

        hud.SetActive(false);
        Assert.False(data.isTimingEnabled);
    }
}
