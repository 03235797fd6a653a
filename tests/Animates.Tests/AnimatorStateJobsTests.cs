using System;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using State = CharacterAnimationData.CharacterAnimationBufferState;

// J37/J56/J58/J67 from the starts: the placeholder character's Animator plays its controller's states as the code sets
// their parameters, and the states' AnimatorStateNotifiers tell the tracker (current states), the node-weight
// controller (who drives the body) and the props root (the prop shown with its state).
public class AnimatorStateJobsTests : DesktopApp
{
    static CharacterAnimationData Animation => SceneLoop.INSTANCE.sceneData.characterData.animationData;

    static bool InState(string name) => Animation.animator.GetCurrentAnimatorStateInfo(0).IsName(name) && !Animation.animator.IsInTransition(0);

    static string[] Tracked => new System.Collections.Generic.List<string>(Animation.animatorStatesData.currentPlayingStates).ToArray();

    [Fact] // J37 desktop: a push-to-talk turn plays the listening pose, a variant of idle (the tracker still sees idle)
    public void J37_APushToTalkTurnPlaysTheListeningPose()
    {
        WithApp(appLoop =>
        {
            Assert.True(RunUntil(() => InState("Idle")));
            appLoop.windowsUIController.ElectronUI.onPTTStart();
            Assert.True(RunUntil(() => InState("Listening"), 3));
            Assert.Equal(new[] { "idle" }, Tracked);
            Assert.Equal(1f, Animation.targetAnimatorNodeWeight);
            appLoop.windowsUIController.ElectronUI.onPTTStop();
            Assert.True(RunUntil(() => InState("Idle"), 3));
        });
    }

    [Fact] // J58 desktop: the popcorn state (AnimatorStateSwitcher's parameter) shows its prop; leaving it hides the prop and
    // the hide clip's event deactivates it
    public void J58_APropShowsWithItsState()
    {
        WithApp(appLoop =>
        {
            AnimatedProp prop = SceneLoop.INSTANCE.sceneData.characterData.GetComponentInChildren<AnimatedProp>(true);
            Assert.True(RunUntil(() => InState("Idle")));
            Assert.False(prop.IsVisible);
            AnimatorStatesController.ActivateAnimatorParameter(Animation.animatorStatesData, "popcorn");
            Assert.True(RunUntil(() => InState("Popcorn") && prop.IsVisible, 3));
            Assert.Equal(new[] { "popcorn" }, Tracked);
            // J56: a bones mask on the popcorn state takes the AI off the masked bones while it plays, and not once it is left
            var mask = ScriptableObject.CreateInstance<BonesMaskStateMachineBehaviour>();
            mask.boneSelected.AddRange(new bool[Animation.aiJobData.boneWeights.Length]);
            mask.boneWeights.AddRange(new float[Animation.aiJobData.boneWeights.Length]);
            mask.boneSelected[0] = true;
            mask.boneWeights[0] = 1f;
            AnimatorStateInfo popcorn = Animation.animator.GetCurrentAnimatorStateInfo(0);
            mask.OnStateUpdate(Animation.animator, popcorn, 0);
            Assert.Equal(0f, Animation.aiJobData.boneWeights[0]);
            AnimatorStatesController.DeactivateAnimatorParameter(Animation.animatorStatesData, "popcorn");
            Assert.True(RunUntil(() => InState("Idle") && !prop.IsVisible && !prop.gameObject.activeSelf, 3)); // its hide clip's end
            Assert.Equal(new[] { "idle" }, Tracked);
            mask.OnStateExit(Animation.animator, popcorn, 0);
            Assert.Equal(1f, Animation.aiJobData.boneWeights[0]);
        });
    }

    [Fact] // J57 desktop: AnimationVFXEvents on the character's Animator plays its particles as the popcorn state's clip (the
    // next state, in the transition) reaches its Play("sparks") event at 0.2 s, not before
    public void J57_AClipEventPlaysTheAnimationVFXWhenTheStateReachesIt()
    {
        ParticleSystem sparks = null;
        WithScene(data =>
        {
            Animator animator = data.characterData.animationData.animator;
            sparks = new GameObject("Sparks").AddComponent<ParticleSystem>();
            sparks.transform.SetParent(animator.transform, false);
            ParticleSystem.MainModule main = sparks.main;
            main.loop = false; // a burst
            animator.gameObject.AddComponent<AnimationVFXEvents>()
                .Field("vfxEntries", new[] { new AnimationVFXEvents.VFXEntry { name = "sparks", effect = sparks } })
                .Field("characterData", data.characterData);
            Array.Find(animator.runtimeAnimatorController.animationClips, c => c.name == "Popcorn")
                .AddEvent(new AnimationEvent { time = 0.2f, functionName = "Play", stringParameter = "sparks" });
        }, _ =>
        {
            Assert.True(RunUntil(() => InState("Idle")));
            AnimatorStatesController.ActivateAnimatorParameter(Animation.animatorStatesData, "popcorn");
            for (float time = 0f; time < 0.2f; time = PopcornTime())
            {
                Assert.False(sparks.isPlaying);
                Player.Frame(1f / 30f);
            }
            Assert.True(sparks.isPlaying);
        });
    }

    // How far the popcorn state's clip has played (seconds), entering it or in it.
    static float PopcornTime()
    {
        Animator animator = Animation.animator;
        AnimatorStateInfo info = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
        return info.IsName("Popcorn") ? info.normalizedTime * info.length : 0f;
    }

    [Fact] // J37 iOS: the host's SetListening (registered by the Swift overlay) and a command animation the host plays
    public void J37_TheHostsListeningAndCommandAnimation()
    {
        WithMobile(() =>
        {
            NativeApiDelegateImpl.SetListening(true);
            Assert.True(Run(() => InState("Listening")));
            NativeApiDelegateImpl.SetListening(false);
            Assert.True(Run(() => InState("Idle")));
            Mobile.Do("InterruptAndPlay 0 false");
            Assert.True(Run(() => Animation.bodyBufferState == State.COMMAND_ANIMATION_MIXED_FACE && Animation.targetAnimatorNodeWeight == 0f));
            Assert.Equal(new[] { "idle" }, Tracked); // the AI body plays the command; the Animator idles
        });
    }

    [Fact] // J56/J67: the host's music in dance mode makes the character dance: the dance state overrides the AI body (even a
    // command's) until the music stops
    public void J67_ADanceTakesTheBodyFromTheAIUntilTheMusicStops()
    {
        WithMobile(() =>
        {
            Mobile.Call("SetDanceMode", true);
            Mobile.Do("music " + MobileJobsTests.Data("music.wav"));
            Mobile.Do("music " + MobileJobsTests.Data("music.wav")); // the tempo is known after more than 4 s
            Assert.True(Run(() => InState("Dance")));
            Assert.Equal(new[] { "dance" }, Tracked);
            Mobile.Do("InterruptAndPlay 0 false");
            Assert.Equal((State.COMMAND_ANIMATION_MIXED_FACE, 1f), (Animation.bodyBufferState, Animation.targetAnimatorNodeWeight));
            Mobile.Call("SetDanceMode", false);
            Assert.True(Run(() => InState("Idle")));
            Assert.Equal(new[] { "idle" }, Tracked);
        });
    }

    static void WithMobile(Action test)
    {
        try
        {
            MobileJobsTests.Boot();
            test();
        }
        finally
        {
            MobileJobsTests.Quit();
        }
    }

    static bool Run(Func<bool> done) => RunUntil(done, 3);
}
