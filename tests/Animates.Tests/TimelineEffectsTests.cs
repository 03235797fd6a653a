using Animation;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.StandIn;
using UnityEngine.Timeline;
using Xunit;

// J57: the scene's effect, played by the host, delivers its timeline's animator-state markers to the effect's
// TimelineNotificationsReceiver, which raises and lowers the character's animator bool at the marker times; the
// mobile character scene's blackout effect, its background-switch markers.
public class TimelineEffectsTests
{
    [Fact]
    public void AnimatorStateMarkersToggleTheAnimatorBoolOnTime()
    {
        try
        {
            MobileJobsTests.Boot();
            SceneData scene = SceneLoop.INSTANCE.sceneData;
            // The effect's content (the placeholder's timeline is empty): listening from 0.5 s to 1.5 s.
            var timeline = (TimelineAsset)scene.effectsData.effectsEntries[0].effect.GetComponent<PlayableDirector>().playableAsset;
            var track = timeline.CreateTrack<MarkerTrack>("animatorState");
            foreach ((double time, AnimatorStateMarker.ActionType action) in new[] { (0.5, AnimatorStateMarker.ActionType.Play), (1.5, AnimatorStateMarker.ActionType.Stop) })
            {
                var marker = track.CreateMarker<AnimatorStateMarker>(time);
                typeof(AnimatorStateMarker).GetField("action", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(marker, action);
                typeof(AnimatorStateMarker).GetField("boolParamId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(marker, AnimatorStatesData.LISTENING_ID);
            }
            Mobile.Call("PlayEffect", Mobile.EffectId, "false");
            AnimatorStatesData states = scene.characterData.animationData.animatorStatesData;
            float start = Time.time;

            bool ListeningAt(float seconds)
            {
                while (Time.time < start + seconds)
                    Player.Frame(0.1f);
                return states.activeBoolParams.Contains(AnimatorStatesData.LISTENING_ID);
            }
            Assert.False(ListeningAt(0.3f));
            Assert.True(ListeningAt(1.0f));
            Assert.False(ListeningAt(2.0f));
        }
        finally
        {
            MobileJobsTests.Quit();
        }
    }

    [Fact] // the scene's blackout effect hides the shown background at 0.5 s and restores that one at 1.5 s
    public void BackgroundSwitchMarkersHideTheBackgroundAndRestoreIt()
    {
        try
        {
            MobileJobsTests.Boot();
            SceneBackgroundsData backgrounds = SceneLoop.INSTANCE.sceneData.sceneBackgroundsData;
            Mobile.Call("ChangeActiveBackground", 1);
            Player.Run(30);
            Mobile.Call("PlayEffect", Mobile.BlackoutEffectId, "false");
            float start = Time.time;

            string BackgroundAt(float seconds)
            {
                while (Time.time < start + seconds)
                    Player.Frame(0.1f);
                return backgrounds.activeBackground.component.name;
            }
            Assert.Equal("Night", BackgroundAt(0.3f));
            Assert.Equal("Room", BackgroundAt(1.0f));
            Assert.Equal("Night", BackgroundAt(2.0f));
        }
        finally
        {
            MobileJobsTests.Quit();
        }
    }
}
