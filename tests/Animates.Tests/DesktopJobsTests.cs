using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.StandIn;
using Xunit;

// J6-J9, J15-J17, J21, J27, J31: the desktop app (the player's own start scene) against the server stand-ins, driven by
// the pages' messages (Desktop.Do), asserting on what Unity and the pages show.
public class DesktopJobsTests : DesktopApp
{
    const string Effect = "sparkles";

    [Fact]
    public void J6_HandsFreeVoiceStreamsWithoutPttAndTheServerFindsTheTurn()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            OpenSettings();
            Desktop.Do("settings send-to-unity 0xbb {\"enabled\":true}"); // Continuous Voice Detection
            Assert.Equal(1, PlayerPrefs.GetInt("Settings_ContinuousVoice", 0));
            // A reconnect without ptt framing: the server finds the turns itself (echo cancellation is passthrough off Windows).
            Assert.True(RunUntil(() => Servers().Contains("mode=vad") && appLoop.pipecatController.IsSessionReady, 5));
            bool started = false, stopped = false;
            appLoop.pipecatController.OnUserSpeechStarted += () => started = true;
            appLoop.pipecatController.OnUserSpeechEnded += () => stopped = true;
            MicrophoneInput.Say(Tone(16000, 0.3f), 16000); // no PTT: the server's VAD finds the turn
            Assert.True(RunUntil(() => Lines().Any(l => l.StartsWith("Unity: SendCharacterSpeechIsCompleted speechId:resp_")), 8));
            Assert.True(started && stopped);
            Assert.DoesNotContain("ptt.start", Servers());
        });
    }

    [Fact]
    public void J7_TypedTextIsSentWithTypingPresenceAndAnswered()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            Desktop.Do("input send-to-unity 0xb2 {\"typing\":true}");
            Desktop.Do("input send-to-unity 0x83 {\"text\":\"  hello there \"}");
            Desktop.Do("input send-to-unity 0xb2 {\"typing\":false}");
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            Assert.True(RunUntil(() => character.isSpeaking, 5));
            string heard = Servers();
            Assert.Contains("<< typing.start", heard);
            Assert.Contains("<< send-text \"hello there\"", heard);
            Assert.Contains("<< typing.stop", heard);
        });
    }

    [Theory]
    [InlineData("ptt")]
    [InlineData("text")]
    public void J8_UserInputWhileTheCharacterSpeaksInterruptsIt(string input)
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            int bargeIns = 0;
            appLoop.pipecatController.OnBargeIn += () => bargeIns++;
            Desktop.Do($"input send-to-unity 0x83 {{\"text\":\"{new string('a', 200)}\"}}"); // a long reply
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            Assert.True(RunUntil(() => character.isSpeaking, 5));
            Desktop.Do(input == "ptt" ? "input send-to-unity 0x81" : "input send-to-unity 0x83 {\"text\":\"stop\"}");
            Assert.True(RunUntil(() => !character.isSpeaking && bargeIns > 0, 3));
            Assert.Equal(1, bargeIns);
            Assert.True(RunUntil(() => Servers().Contains("<< character.speech.stop speechId=resp_"), 3));
            if (input == "ptt") Desktop.Do("input send-to-unity 0x82");
        });
    }

    [Theory]
    [InlineData(Effect, true)]
    [InlineData("no-such-effect", false)]
    public void J9_TheWebUIsOutboundEffectPlaysTheScenesEffect(string id, bool plays)
    {
        WithApp(appLoop =>
        {
            EffectsData effects = SceneLoop.INSTANCE.sceneData.effectsData;
            GameObject effect = effects.effectsEntries.Single(e => e.id == Effect).effect;
            SignInAsGuest(appLoop);
            Desktop.Do($"agent-bridge send-to-unity 0xa9 {{\"effectId\":\"{id}\"}}");
            Assert.Equal(plays, effect.activeSelf);
            Assert.Equal(plays, effect.GetComponent<PlayableDirector>().state == PlayState.Playing);
        }, withEffect: true);
    }

    [Theory]
    [InlineData("background", AppData.UIMode.CompactWithBackground)]
    [InlineData("enlarged", AppData.UIMode.FullScreen)]
    [InlineData("pip", AppData.UIMode.PictureInPicture)]
    public void J17_AViewModeTokenSetsAndPersistsTheMode(string token, AppData.UIMode mode)
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            Desktop.Do($"context-menu send-to-unity 0x98 {{\"mode\":\"{token}\"}}");
            Player.Frame();
            Assert.Equal(mode, appLoop.appData.uiMode);
            Assert.Equal((int)mode, PlayerPrefs.GetInt("Settings_ViewMode", -1));
        });
    }

    [Fact]
    public void J21_SettingsChangedInThePanelAreSavedAndRestoredAtTheNextStart()
    {
        WithApp(appLoop =>
        {
            SignInAsGuest(appLoop);
            OpenSettings();
            Desktop.Do("settings send-to-unity 0xb5 {\"volume\":0.25}");
            Desktop.Do("settings send-to-unity 0xae {\"enabled\":true}"); // Streaming Mode
            Desktop.Do("settings send-to-unity 0xba {\"enabled\":false}"); // Character Theme Music
            Desktop.Do("settings send-to-unity 0xa3 {\"enabled\":false}"); // Colourful Background
            Desktop.Do($"settings send-to-unity 0x88 {{\"key\":{(int)KeyCode.F9},\"modifier\":{(int)KeyCode.LeftControl}}}");
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("Settings_OutputVolume", 1f));
            // The settings page is echoed what it set.
            string echo = Lines().Last(l => l.StartsWith("[page settings] <- {\"channel\":\"settings\""));
            string[] set = { "\"outputVolume\":0.25", "\"streamingMode\":true", "\"characterMusicEnabled\":false",
                             "\"colourfulBackground\":false", $"\"pttKey\":{(int)KeyCode.F9},\"pttModifier\":{(int)KeyCode.LeftControl}" };
            Assert.All(set, value => Assert.Contains(value, echo));
        });
        // The next start: a fresh player, the saved keys (the registry) still there.
        string[] ints = { "Settings_StreamingMode", "Settings_CharacterMusic", "Settings_ColourfulBackground", "Settings_PTT", "Settings_PTT_Modifier" };
        var saved = ints.ToDictionary(k => k, k => PlayerPrefs.GetInt(k, -1));
        float volume = PlayerPrefs.GetFloat("Settings_OutputVolume", 1f);
        Player.Reset();
        foreach (var (key, value) in saved) if (value != -1) PlayerPrefs.SetInt(key, value);
        PlayerPrefs.SetFloat("Settings_OutputVolume", volume);
        WithApp(appLoop =>
        {
            AppData data = appLoop.appData;
            Assert.Equal((0.25f, true, false, false), (data.outputVolume, data.isStreamingModeEnabled, data.isCharacterMusicEnabled, data.useColourfulBackground));
            Assert.Equal((KeyCode.F9, KeyCode.LeftControl), (data.pttKey, data.pttModifier));
        }, reset: false);
    }

    [Fact]
    public void J15_FirstRunOnboardingGreetsWithLipSyncThenCompletesToCompact()
    {
        WithApp(appLoop =>
        {
            Assert.Equal(AppData.UIMode.Hidden, appLoop.appData.uiMode); // no stored auth
            var hello = AudioClip.Create("yuki_hello", 12000, 1, 24000, false);
            hello.SetData(Tone(24000, 0.5f), 0);
            OnboardingYukiAudioPlayer.INSTANCE.Field("helloClip", hello);
            Desktop.Do("onboarding-login send-to-unity 0x8f");
            Assert.True(RunUntil(() => !string.IsNullOrEmpty(appLoop.appData.authToken), 5));
            Desktop.Do("onboarding-login send-to-unity 0x98 {\"mode\":\"onboarding-right\"}");
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            Assert.True(RunUntil(() => character.isSpeaking, 5)); // the scripted greeting, lip-synced
            Assert.Equal(AppData.UIMode.OnboardingRight, appLoop.appData.uiMode);

            Desktop.Do("onboarding-login send-to-unity 0x9f");
            Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady, 5));
            Assert.Equal(AppData.UIMode.Compact, appLoop.appData.uiMode);
            Assert.Equal(1, PlayerPrefs.GetInt("Onboarding_Complete", 0));
        });
    }

    [Fact]
    public void J16_PickingAnotherCharacterLoadsItsSceneAndRebindsTheConversation()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            SceneLoop yuki = SceneLoop.INSTANCE;
            Assert.True(RunUntil(() => appLoop.CharacterCatalog.Count > 0, 5));
            Desktop.Do("context-menu send-to-unity 0xa8 {\"character\":\"kai\"}");
            Assert.True(RunUntil(() => SceneLoop.INSTANCE != yuki && SceneLoop.INSTANCE != null && SceneLoop.INSTANCE.sceneData.inited
                                       && appLoop.pipecatController.IsSessionReady, 5));
            Assert.Equal("kai", SceneLoop.INSTANCE.gameObject.name);
            Assert.Equal("kai", appLoop.pipecatController.characterId);
            Assert.Equal("kai", LoginService.LoadSelectedCharacter());
            Assert.Contains(Lines(), l => l.StartsWith("[UIController] Character switching to kai (scene kai)"));
            Assert.Contains("character=kai", Servers());
        }, secondScene: "kai");
    }

    [Fact]
    public void J27_TheSettingsPageIsToldTheMemoryCountAndResetsIt()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            Desktop.Do("input send-to-unity 0x83 {\"text\":\"remember me\"}"); // a turn leaves a memory
            Desktop.Do("wait response.done 5");
            OpenSettings();
            Desktop.Do("settings send-to-unity 0x96");
            Desktop.Do("wait memory-count-result 5");
            Desktop.Do("settings send-to-unity 0x95"); // Reset memory
            Desktop.Do("wait reset-memory-result 5");
            Desktop.Do("settings send-to-unity 0x96");
            Desktop.Do("wait memory-count-result 5");
            string[] results = Lines().Where(l => l.StartsWith("[page settings] <- {\"channel\":\"memory-count-result\"") || l.StartsWith("[page settings] <- {\"channel\":\"reset-memory-result\"")).ToArray();
            Assert.Equal(new[]
            {
                "[page settings] <- {\"channel\":\"memory-count-result\",\"args\":[{\"total\":1,\"error\":\"\"}]}",
                "[page settings] <- {\"channel\":\"reset-memory-result\",\"args\":[{\"success\":true,\"error\":\"\"}]}",
                "[page settings] <- {\"channel\":\"memory-count-result\",\"args\":[{\"total\":0,\"error\":\"\"}]}",
            }, results);
        });
    }

    [Fact]
    public void J31_TheAgentBridgeIsToldTheCharactersVisualStateAndGetsItOnRequest()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            Desktop.Do("input send-to-unity 0x83 {\"text\":\"hello\"}");
            Desktop.Do("wait \"isSpeaking\":true,\"isReviewMode\" 5"); // the pushed state changes as the character speaks
            Assert.Contains(Lines(), l => l.StartsWith("[page agent-bridge] <- {\"channel\":\"character-visual-state\",\"args\":[{\"characterId\":\"yuki\",\"snapshot\":{") && l.Contains("\"isSpeaking\":true"));
            Desktop.Do("agent-bridge invoke get-character-visual-state");
            Assert.Contains(Lines(), l => l.StartsWith("[page agent-bridge] <- {\"channel\":\"invoke-result\",\"args\":[") && l.Contains("\"characterId\":\"yuki\",\"snapshot\":{"));
        });
    }

    // Desktop.Boot, with a second character scene, or the scene as its file places an effect (a timeline).
    void WithApp(Action<WindowsAppLoop> test, bool withEffect = false, bool reset = true, string secondScene = null)
    {
        if (!withEffect && secondScene == null)
        {
            base.WithApp(test, reset: reset);
            return;
        }
        base.WithApp(test, reset: reset, boot: () =>
        {
            Desktop.Host();
            UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
            CharactersBuildConfig config = secondScene == null ? Character.Register(Desktop.StartSceneId) : Character.Register(Desktop.StartSceneId, secondScene);
            if (withEffect) UnityEngine.StandIn.Assets.RegisterScene(config.scenes[0].sceneRef.AssetGUID, _ =>
            {
                SceneData scene = Character.BuildScene(Desktop.StartSceneId);
                var effect = new GameObject(Effect);
                effect.SetActive(false);
                effect.transform.SetParent(scene.effectsData.transform, false);
                effect.AddComponent<PlayableDirector>().playableAsset = ScriptableObject.CreateInstance<UnityEngine.Timeline.TimelineAsset>();
                scene.effectsData.effectsEntries.Add(new EffectsData.EffectEntry { id = Effect, effect = effect });
            });
            WindowsAppLoop booted = null;
            Player.Boot(() => booted = Desktop.BuildStartScene(), typeof(WindowsAppLoop).Assembly);
            return booted;
        });
    }

    // A returning user's guest sign-in; then Pipecat's session is up.
    static void SignIn(WindowsAppLoop appLoop)
    {
        SignInAsGuest(appLoop);
        Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady, 5));
    }

    static float[] Tone(int rate, float seconds) =>
        Enumerable.Range(0, (int)(rate * seconds)).Select(i => 0.5f * (float)Math.Sin(i * 2 * Math.PI * 220 / rate)).ToArray();
}
