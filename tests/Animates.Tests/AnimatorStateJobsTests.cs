using System.Collections.Generic;
using UnityEditor.Animations;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J56/J58: animator state transitions (raised through the state's AnimatorStateNotifier, as the Animator raises them)
// decide the AI-vs-Animator weight, reset the state's bool on exit, and show or hide the props listed for the state.
public class AnimatorStateJobsTests
{
    static Animator Character(out GameObject go, params string[] boolParams)
    {
        go = new GameObject("Character");
        go.SetActive(false);
        var controller = new AnimatorController();
        foreach (string p in boolParams)
            controller.AddParameter(p, AnimatorControllerParameterType.Bool);
        var animator = go.AddComponent<Animator>();
        animator.runtimeAnimatorController = controller;
        return animator;
    }

    static AnimatorStateNotifier Notifier(string stateId)
    {
        var n = ScriptableObject.CreateInstance<AnimatorStateNotifier>();
        typeof(AnimatorStateNotifier).GetField("stateId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(n, stateId);
        return n;
    }

    [Theory]
    [InlineData(true, 1f)]   // a state that overrides the AI animation hands the body to the Animator
    [InlineData(false, 0f)]  // any other state leaves the AI animation in charge
    public void EnteringAStateSetsTheAnimatorWeightAndExitResetsItsBool(bool overrideAI, float expectedWeight)
    {
        Player.Reset();
        var animator = Character(out var go, "Dance");
        var states = go.AddComponent<AnimatorStatesData>()
            .Field("animator", animator)
            .Field("animatorBoolParams", new List<AnimatorStatesData.AnimatorBoolParam> { new() { id = "dance", boolParamName = "Dance", stateId = "dance" } })
            .Field("animatorStateEntries", new List<AnimatorStatesData.AnimatorStateEntry> { new() { id = "dance", overrideAIAnimation = overrideAI, resetBoolParamOnExit = true, boolParamId = "dance" } });
        go.AddComponent<AnimatorStateTracker>().Field("animatorStatesData", states);
        var weights = go.AddComponent<AnimatorNodeTargetWeightController>();
        var character = go.AddComponent<CharacterData>().Field("animationData", new CharacterAnimationData());
        go.SetActive(true);
        var ad = character.animationData;
        ad.animatorStatesData = states;
        ad.hasAnimatorControllerNode = true;
        ad.bodyBufferState = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION;
        AnimatorStatesController.Init(states); // as SceneLoop does

        AnimatorStatesController.ActivateAnimatorParameter(states, "dance");
        animator.Play("Dance");
        Player.Frame(1f / 30f);
        var dance = Notifier("dance");
        dance.OnStateEnter(animator, animator.GetCurrentAnimatorStateInfo(0), 0);
        Assert.Contains("dance", states.currentPlayingStates);
        Assert.Equal(expectedWeight, weights.GetTargetWeight(character));
        Assert.True(animator.GetBool("Dance"));

        var danceInfo = animator.GetCurrentAnimatorStateInfo(0);
        animator.Play("Idle");
        Player.Frame(1f / 30f);
        dance.OnStateExit(animator, danceInfo, 0);
        Assert.Empty(states.currentPlayingStates);
        Assert.Equal(0f, weights.GetTargetWeight(character));
        Assert.False(animator.GetBool("Dance"));
    }

    [Theory]
    [InlineData("dance", "dance", 1f, true)]              // listed state: the prop appears
    [InlineData("dance", "wave", 1f, false)]              // other state: it stays hidden
    [InlineData("dance_hiding", "dance_hiding", 0.5f, false)] // hiding state: hidden at 50% of the state, still inside it
    public void PropsFollowTheAnimatorStates(string listed, string entered, float hideProgress, bool visibleAfterOneSecond)
    {
        Player.Reset();
        var animator = Character(out var go);
        var propsRoot = new GameObject("Props");
        propsRoot.transform.SetParent(go.transform, false);
        var propGo = new GameObject("Guitar");
        propGo.transform.SetParent(propsRoot.transform, false);
        var propController = new AnimatorController();
        propController.AddParameter("IsVisible", AnimatorControllerParameterType.Bool);
        var propAnimator = propGo.AddComponent<Animator>();
        propAnimator.runtimeAnimatorController = propController;
        var prop = propGo.AddComponent<AnimatedProp>()
            .Field("stateIds", new List<string> { listed })
            .Field("animator", propAnimator)
            .Field("hideDuringStateProgress", hideProgress);
        var character = go.AddComponent<CharacterData>().Field("animationData", new CharacterAnimationData());
        go.AddComponent<AnimatedPropsRoot>().Field("propsRoot", propsRoot.transform).Field("characterData", character);
        go.SetActive(true);
        character.animationData.inited = true;               // as AICharacterController does once built
        character.animationData.hasAnimatorControllerNode = true;

        Player.Frame(1f / 30f);
        Assert.False(prop.IsVisible);
        animator.Play(entered);
        Player.Frame(1f / 30f);
        Notifier(entered).OnStateEnter(animator, animator.GetCurrentAnimatorStateInfo(0), 0);
        Player.Frame(1f / 30f);
        Assert.Equal(listed == entered, prop.IsVisible);
        for (int i = 0; i < 30; i++)
            Player.Frame(1f / 30f);
        Assert.Equal(visibleAfterOneSecond, prop.IsVisible);
    }
}
