using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J70 (+J42): the mobile start's frame-time HUD, shown by the host, shows the fps; hidden again by the host.
public class FrameTimeHudTests
{
    [Fact]
    public void TheHostShowsTheHudWithTheFpsAndHidesIt()
    {
        Player.Reset();
        try
        {
            Mobile.Boot();
            Assert.True(Mobile.Wait("SendStartSceneLoaded", 10));
            Mobile.Call("SetFrameTimeCounterVisible", true);
            FrameTimeCounter hud = FrameTimeCounter.Instance;
            Assert.True(hud.gameObject.activeSelf);

            for (int i = 0; i < 4; i++)
                Player.Frame(1f / 30f);

            TMP_Text[] texts = hud.GetComponentsInChildren<TMP_Text>();
            Assert.Equal("30 fps", texts.Single(t => t.name == "fpsText").text);
            Assert.Equal("N/A", texts.Single(t => t.name == "inferenceText").text); // no inference timings yet

            Mobile.Call("SetFrameTimeCounterVisible", false);
            Assert.False(hud.gameObject.activeSelf);
        }
        finally
        {
            Application.Quit();
            Player.Run(1);
        }
    }

    [Fact] // the start's performance tracker fills the InferenceData the HUD reads: a speech turn shows its rollout times
    public void ASpeechTurnShowsTheRolloutTimesOnTheHud()
    {
        try
        {
            MobileJobsTests.Boot();
            Mobile.Call("SetFrameTimeCounterVisible", true);
            Mobile.Speak("hello", MobileJobsTests.Data("speech.wav"));
            Assert.True(Mobile.Wait("SendCharacterSpeechIsCompleted", 10));
            Player.Run(30);

            TMP_Text[] texts = FrameTimeCounter.Instance.GetComponentsInChildren<TMP_Text>();
            Assert.EndsWith(" ms", texts.Single(t => t.name == "inferenceText").text);
            Assert.EndsWith(" ms", texts.Single(t => t.name == "inbetweenInferenceText").text);
        }
        finally
        {
            MobileJobsTests.Quit();
        }
    }
}
