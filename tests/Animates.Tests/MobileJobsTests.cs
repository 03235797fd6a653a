using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;
using State = CharacterAnimationData.CharacterAnimationBufferState;

// J36-J49 through the host's own calls: the player's mobile start scene (Mobile.Boot), a character loaded with
// LoadCharacter, then the callbacks NativeApp and the bootstraps registered; notifications heard via NativeApi.HostNotified.
public class MobileJobsTests
{
    const string LaunchConfig = "{\"animationConfig\":{\"bodyDenoiseSteps\":4,\"faceDenoiseSteps\":3,\"animationStyle\":1,\"faceAnimationStyle\":0}," +
                                "\"characterSceneConfig\":{\"cameraIndex\":0,\"backgroundAlpha\":1}}";

    // The mobile start with the character loaded (camera 0), as the host loads it.
    internal static CharacterData Boot()
    {
        Player.Reset();
        Mobile.Boot();
        Assert.True(Mobile.Wait("SendStartSceneLoaded", 10));
        Mobile.Call("LoadCharacter", Mobile.SceneId, LaunchConfig);
        Assert.True(Mobile.Wait("SendCharacterLoaded", 10));
        return SceneLoop.INSTANCE.sceneData.characterData;
    }

    internal static void Quit()
    {
        Application.Quit();
        Player.Run(1);
    }

    [Fact] // J36 (+J35): the host generates from Unity's start frames, plays its speech with them and appends the rest
    public void TheHostPlaysItsOwnGeneratedFramesAndAppendsTheRest()
    {
        try
        {
            CharacterData character = Boot();
            var log = new System.Collections.Generic.List<string>();
            Application.LogCallback record = (condition, _, _) => { lock (log) log.Add(condition); };
            Application.logMessageReceivedThreaded += record;
            Mobile.Generate(Data("speech.wav"));
            Application.logMessageReceivedThreaded -= record;
            Assert.Equal(State.AI_ANIMATION, character.animationData.bodyBufferState);
            Assert.Contains(log, l => l.StartsWith("Unity: AppendAnimationData framesCount: 9,") && l.Contains("current state: AI_ANIMATION"));
            Assert.DoesNotContain(log, l => l.Contains("append cancelled"));
            Assert.True(Mobile.Wait("SendAnimationIsComplete", 5));
            lock (Mobile.Received) Assert.Contains(Mobile.Received, l => l.EndsWith(" 14400 samples since the first")); // its audio comes back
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

    [Fact] // J42: low power frame rate, the reduced render profile, logging off
    public void TheHostSwitchesPowerTheRenderProfileAndLogging()
    {
        try
        {
            Boot();
            int normal = Application.targetFrameRate;

            Mobile.Call("SetLowPowerMode", 1, 15);
            Assert.Equal(15, Application.targetFrameRate);
            Mobile.Call("SetLowPowerMode", 0, 15);
            Assert.Equal(normal, Application.targetFrameRate);
            Mobile.Call("SetReducedRenderProfile", 1, 0.5f, 20);
            Assert.Equal((20, 0.5f), (Application.targetFrameRate, UniversalRenderPipeline.asset.renderScale));
            Mobile.Call("SetReducedRenderProfile", 0, 0.5f, 20);
            Assert.Equal((normal, 1f), (Application.targetFrameRate, UniversalRenderPipeline.asset.renderScale));
            Mobile.Call("SwitchLogLevel", 0);
            Assert.False(Debug.unityLogger.logEnabled);
            Mobile.Call("SwitchLogLevel", 1);
            Assert.True(Debug.unityLogger.logEnabled);
        }
        finally
        {
            Debug.unityLogger.logEnabled = true;
            Quit();
        }
    }

    [Fact] // J42: the host switches the loaded character's RBF correctives off and on
    public void TheHostSwitchesTheRbfCorrectives()
    {
        try
        {
            CharacterData character = Boot();
            Mobile.Do("SetRBFActive 1");
            Assert.True(character.animationData.applyRBF);
            Mobile.Do("SetRBFActive 0");
            Assert.False(character.animationData.applyRBF);
        }
        finally
        {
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
            Assert.Null(Mobile.Call("StartReview")); // no character yet: the callback throws, the host hears of it and goes on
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

    [Fact] // J45: the cloth changed under its effect, the outfit background, the camera distance
    public void TheHostChangesClothOutfitBackgroundAndCameraDistance()
    {
        try
        {
            Boot();
            SceneData scene = SceneLoop.INSTANCE.sceneData;
            Mobile.Call("ChangeCloth", Mobile.OutfitId, true);
            Assert.True(Mobile.Wait("SendOutfitChanged", 5));
            Assert.Equal(Mobile.OutfitId, scene.characterData.characterOutfitData.dressedOutfit.outfit.GetId());
            Mobile.Call("ChangeOutfitBackground", Mobile.OutfitBackgroundId);
            Assert.True(Mobile.Wait("SendOutfitBackgroundChanged", 5));
            Assert.IsType<StaticCharacterBackground>(scene.sceneBackgroundsData.activeBackground.component);
            Assert.True(scene.sceneBackgroundsData.dressedOutfitBackground.backgroundID.HasValue);

            CameraDistanceController distance = scene.GetComponent<CameraDistanceController>();
            Vector3 near = distance.mixingCamera.State.GetFinalPosition();
            Mobile.Call("SetCameraDistance", 0f);
            Player.Run(30);
            Assert.True(distance.mixingCamera.State.GetFinalPosition().z > near.z + 0.5f, "the camera moves back");
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J45: the hair colour the host sets reaches the dressed hair's renderer
    public void TheHostChangesTheHairColour()
    {
        try
        {
            CharacterData character = Boot();
            Mobile.Do("ChangeHair ponytail");
            Assert.True(Mobile.Wait("SendOutfitChanged", 5));
            Mobile.Do("ChangeHairColor 200 80 90 0.5");
            Player.Run(60);
            var block = new MaterialPropertyBlock();
            character.characterOutfitData.dressedHair.meshRenderers[0].GetPropertyBlock(block);
            Assert.Equal(HSVColor.ToRGB(200f, 80f, 90f, 0.5f), block.GetColor(Shader.PropertyToID("_BaseColor")));
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J46: the background names, a dynamic background from the host's URLs
    public void TheHostReadsTheBackgroundNamesAndLoadsADynamicBackground()
    {
        try
        {
            Boot();
            Assert.Equal(new[] { "Room", "Night" }, Mobile.BackgroundNames());
            string image = "serve:" + Data("background.png");
            Mobile.Call("LoadDynamicBackground", image, image, 1f, 0.2f);
            SceneBackgroundsData backgrounds = SceneLoop.INSTANCE.sceneData.sceneBackgroundsData;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Player.Run(() => backgrounds.activeBackground.component is DynamicCharacterBackground || clock.Elapsed.TotalSeconds > 5);
            Assert.IsType<DynamicCharacterBackground>(backgrounds.activeBackground.component);
            Assert.True(backgrounds.activeBackground.component.IsLoaded());
        }
        finally
        {
            Quit();
        }
    }

    [Fact] // J47: buff state, personality and a sticker
    public void TheHostSetsTheBuffStateThePersonalityAndASticker()
    {
        try
        {
            CharacterData character = Boot();
            Mobile.Call("BuffState", 2);
            Mobile.Call("UpdatePersonality", 1);
            Mobile.Call("UpdateStickerText", "Hi!");
            for (int i = 0; i < 30; i++)
                Player.Frame(0.1f);
            Assert.Equal(2, character.animationData.animator.GetInteger("State"));
            Assert.Equal(new[] { false, true }, character.GetComponent<PersonalityEnvironmentSwitcher>().environments.Select(e => e.activeSelf));
            Sticker sticker = character.GetComponent<CharacterStickerGame>().sticker;
            Assert.True(sticker.gameObject.activeSelf);
            Assert.Equal("Hi!", sticker.text.text);
        }
        finally
        {
            Quit();
        }
    }

    internal static string Data(string file, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "Data", file);
}
