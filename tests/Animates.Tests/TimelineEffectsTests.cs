using System.Collections.Generic;
using Animation;
using UnityEditor.Animations;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.StandIn;
using UnityEngine.Timeline;
using Xunit;

// J57: a cutscene timeline's animator-state markers, delivered by the PlayableDirector to TimelineNotificationsReceiver,
// raise and lower the character's animator bool at the marker times.
public class TimelineEffectsTests
{
    [Fact]
    public void AnimatorStateMarkersToggleTheAnimatorBoolOnTime()
    {
        Player.Reset();
        var character = new GameObject("Character");
        character.SetActive(false);
        var controller = new AnimatorController();
        controller.AddParameter("Wave", AnimatorControllerParameterType.Bool);
        var animator = character.AddComponent<Animator>();
        animator.runtimeAnimatorController = controller;
        var states = character.AddComponent<AnimatorStatesData>()
            .Field("animator", animator)
            .Field("animatorBoolParams", new List<AnimatorStatesData.AnimatorBoolParam> { new() { id = "wave", boolParamName = "Wave" } });
        var characterData = character.AddComponent<CharacterData>().Field("animationData", new CharacterAnimationData());
        var sceneGo = new GameObject("Scene");
        var scene = sceneGo.AddComponent<SceneData>().Field("characterData", characterData);
        character.SetActive(true);
        characterData.animationData.animatorStatesData = states;
        characterData.animationData.inited = true; // as AICharacterController does once built
        AnimatorStatesController.Init(states);     // as SceneLoop does

        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var track = timeline.CreateTrack<MarkerTrack>("animatorState");
        foreach ((double time, AnimatorStateMarker.ActionType action) in new[] { (0.5, AnimatorStateMarker.ActionType.Play), (1.5, AnimatorStateMarker.ActionType.Stop) })
        {
            var marker = track.CreateMarker<AnimatorStateMarker>(time);
            typeof(AnimatorStateMarker).GetField("action", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(marker, action);
            typeof(AnimatorStateMarker).GetField("boolParamId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(marker, "wave");
        }
        var cutscene = new GameObject("Cutscene");
        cutscene.SetActive(false);
        cutscene.AddComponent<PlayableDirector>().playableAsset = timeline;
        cutscene.AddComponent<TimelineNotificationsReceiver>().Field("sceneData", scene);
        cutscene.SetActive(true);

        bool WaveAt(float seconds)
        {
            while (Time.time < seconds)
                Player.Frame(0.1f);
            return animator.GetBool("Wave");
        }
        Assert.False(WaveAt(0.3f));
        Assert.True(WaveAt(1.0f));
        Assert.Contains("wave", states.activeBoolParams);
        Assert.False(WaveAt(2.0f));
    }
}
