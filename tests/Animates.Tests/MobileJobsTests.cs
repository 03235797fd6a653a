using System;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using State = CharacterAnimationData.CharacterAnimationBufferState;

// J36-J49 through the host's own calls: the player's mobile start scene (Mobile.Boot), a character loaded with
// LoadCharacter, then the callbacks NativeApp and the bootstraps registered; notifications heard via NativeApi.HostNotified.
public class MobileJobsTests
{
    const string LaunchConfig = "{\"animationConfig\":{\"bodyDenoiseSteps\":4,\"faceDenoiseSteps\":3,\"animationStyle\":1,\"faceAnimationStyle\":0}," +
                                "\"characterSceneConfig\":{\"cameraIndex\":0,\"backgroundAlpha\":1}}";

    static CharacterData Boot()
    {
        Player.Reset();
        Mobile.Boot();
        Assert.True(Mobile.Wait("SendStartSceneLoaded", 10));
        Mobile.Call("LoadCharacter", Mobile.SceneId, LaunchConfig);
        Assert.True(Mobile.Wait("SendCharacterLoaded", 10));
        return SceneLoop.INSTANCE.sceneData.characterData;
    }

    static void Quit()
    {
        Application.Quit();
        Player.Run(1);
    }

    static bool Heard(string line)
    {
        lock (Mobile.Received) return Mobile.Received.Contains(line);
    }

    [Fact] // J36: the start frames the host generates from (the generated frames' starters are empty bodies: skipped)
    public void TheHostReadsTheStartFramesOfItsGeneration()
    {
        try
        {
            CharacterData character = Boot();
            var start = new float[5 * AnimationGeneratorDataConverter.GetAIKeyframeLength()];
            Marshal.Copy((IntPtr)Mobile.Call("GetThreeFrames", 0f), start, 0, start.Length);
            Assert.Contains(start, v => v != 0f);
            Assert.All(start, v => Assert.True(float.IsFinite(v)));
            var faces = new float[4 * CharacterAnimationData.BLEND_SHAPES_COUNT];
            Marshal.Copy((IntPtr)Mobile.Call("GetTwoBlendShapesFrames", 0f), faces, 0, faces.Length);
            Assert.All(faces, v => Assert.True(float.IsFinite(v)));
            float[] offsets = character.animationData.bindingPoseOffsets;
            var exported = new float[offsets.Length];
            Marshal.Copy((IntPtr)Mobile.Call("GetBindingPoseOffsets"), exported, 0, exported.Length);
            Assert.Equal(offsets, exported);
        }
        finally
        {
            Quit();
        }
    }

    [Theory] // J37: an ultimate command clip is not interrupted; a mixed-face one is.
    [InlineData(true, State.COMMAND_ANIMATION_ULTIMATE, State.COMMAND_ANIMATION_ULTIMATE)]
    [InlineData(false, State.COMMAND_ANIMATION_MIXED_FACE, State.IDLE)]
    public void TheHostPlaysACommandClipAndInterruptsIt(bool ultimate, State playing, State afterInterrupt)
    {
        try
        {
            CharacterData character = Boot();
            AIAnimationData idle = character.animationData.idleAnimationData;
            CommandAnimations commands = character.gameObject.AddComponent<CommandAnimations>(); // as the prefab carries it
            commands.commandToAnimation.Add(new AIAnimationData(new NativeArray<float>(idle.positions, Allocator.Persistent),
                new NativeArray<float>(idle.rotations, Allocator.Persistent), idle.framesCount));

            Mobile.Call("InterruptAndPlay", 0, ultimate);
            Assert.Equal(playing, character.animationData.bodyBufferState);
            Mobile.Call("Interrupt");
            Assert.Equal(afterInterrupt, character.animationData.bodyBufferState);
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J40 (+J49 SendReviewProgressUpdated): the last speech is exported and replayed under the host's scrub/play
    public void TheHostReviewsTheLastSpeech()
    {
        try
        {
            Boot();
            float[] speech = Enumerable.Range(0, 9600).Select(i => 0.3f * MathF.Sin(i * 0.06f)).ToArray();
            Mobile.Speak("review", speech, 24000);
            Assert.True(Mobile.Wait("SendCharacterSpeechIsCompleted", 10));

            int positions = (int)Mobile.Call("GetReviewPositionsCount");
            int rotations = (int)Mobile.Call("GetReviewRotationsCount");
            int samples = (int)Mobile.Call("GetReviewAudioSamplesCount");
            Assert.True(positions > 0 && rotations > 0 && samples > 0, $"{positions} {rotations} {samples}");
            var recorded = new float[samples];
            Marshal.Copy((IntPtr)Mobile.Call("GetReviewAudioSamples"), recorded, 0, samples);
            Assert.Contains(recorded, v => v != 0f);

            Mobile.Call("StartReview");
            Mobile.Call("SetReviewProgress", 0.5f);
            Player.Run(3);
            Assert.Equal(0.5f, (float)Mobile.Call("GetReviewProgress"), 3); // paused where the host put it
            Mobile.Call("PlayReview");
            Assert.True(Mobile.Wait("SendReviewProgressUpdated", 3));
            Player.Run(3);
            Assert.True((float)Mobile.Call("GetReviewProgress") > 0.5f, "the review plays on");
            Mobile.Call("StopReview");
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J42: low power frame rate, logging off, the frame-time HUD
    public void TheHostSwitchesPowerLoggingAndTheFrameTimeCounter()
    {
        try
        {
            Boot();
            var counter = new GameObject("FrameTimeCounter");
            counter.AddComponent<FrameTimeCounter>();
            counter.SetActive(false);
            int normal = Application.targetFrameRate;

            Mobile.Call("SetLowPowerMode", 1, 15);
            Assert.Equal(15, Application.targetFrameRate);
            Mobile.Call("SetLowPowerMode", 0, 15);
            Assert.Equal(normal, Application.targetFrameRate);
            Mobile.Call("SwitchLogLevel", 0);
            Assert.False(Debug.unityLogger.logEnabled);
            Mobile.Call("SwitchLogLevel", 1);
            Assert.True(Debug.unityLogger.logEnabled);
            Mobile.Call("SetFrameTimeCounterVisible", true);
            Assert.True(counter.activeSelf);
        }
        finally
        {
            Debug.unityLogger.logEnabled = true;
            Quit();
        }
    }

    [Fact] // J43: the scene's download progress while it loads; -1 otherwise
    public void TheHostReadsTheSceneDownloadProgress()
    {
        try
        {
            Player.Reset();
            Mobile.Boot();
            Assert.True(Mobile.Wait("SendStartSceneLoaded", 10));
            Assert.Equal(-1f, (float)Mobile.Call("GetSceneDownloadProgress", Mobile.SceneId));
            Mobile.Call("LoadCharacter", Mobile.SceneId, LaunchConfig);
            float loading = (float)Mobile.Call("GetSceneDownloadProgress", Mobile.SceneId);
            Assert.InRange(loading, 0f, 1f);
            Assert.Equal(-1f, (float)Mobile.Call("GetSceneDownloadProgress", "nobody"));
            Assert.True(Mobile.Wait("SendCharacterLoaded", 10));
            Assert.Equal(-1f, (float)Mobile.Call("GetSceneDownloadProgress", Mobile.SceneId));
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J44
    public void TheHostChangesTheGenerationSettingsLive()
    {
        try
        {
            Boot();
            Mobile.Call("UpdateAnimationGenerationSettings", 7, 2, 0, 1);
            var settings = NativeApp.INSTANCE.animationConversationController.generationSettings.modelSettings_3_0;
            Assert.Equal((7, 2), (settings.bodyDenoiseSteps, settings.faceDenoiseSteps));
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J47: buff state and personality (the sticker queue never drains: HALF, skipped)
    public void TheHostSetsTheBuffStateAndThePersonality()
    {
        try
        {
            CharacterData character = Boot();
            BuffController buff = character.gameObject.AddComponent<BuffController>(); // as the Grok character carries them
            buff.animator = character.GetComponentInChildren<Animator>();
            PersonalityEnvironmentSwitcher switcher = character.gameObject.AddComponent<PersonalityEnvironmentSwitcher>();
            var calm = new GameObject("Calm");
            var wild = new GameObject("Wild");
            switcher.environments.Add(calm);
            switcher.environments.Add(wild);

            Mobile.Call("BuffState", 2);
            Mobile.Call("UpdatePersonality", 1);
            Player.Run(1);
            Assert.Equal(2, buff.animator.GetInteger("State"));
            Assert.False(calm.activeSelf);
            Assert.True(wild.activeSelf);
        }
        finally
        {
            Quit();
        }
    }
}
