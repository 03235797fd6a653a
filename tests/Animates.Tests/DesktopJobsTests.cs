using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.StandIn;
using Xunit;

// J6-J9, J15-J17, J21: the desktop app (the player's own start scene) against the server stand-ins, driven by the web UI
// messages the ElectronUI façade maps to WindowsUIController's handlers.
public class DesktopJobsTests : DesktopApp
{
    const string Effect = "sparkles";

    [Fact]
    public void J6_HandsFreeVoiceStreamsWithoutPttAndTheServerFindsTheTurn()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            appLoop.windowsUIController.ElectronUI.onContinuousVoiceChanged(true);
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
            ElectronProcessManager ui = SignIn(appLoop);
            ui.onUserTyping(true);
            ui.onSubmitText("  hello there ", Array.Empty<SubmitAttachment>());
            ui.onUserTyping(false);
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
            ElectronProcessManager ui = SignIn(appLoop);
            int bargeIns = 0;
            appLoop.pipecatController.OnBargeIn += () => bargeIns++;
            ui.onSubmitText(new string('a', 200), Array.Empty<SubmitAttachment>()); // a long reply
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            Assert.True(RunUntil(() => character.isSpeaking, 5));
            if (input == "ptt") ui.onPTTStart();
            else ui.onSubmitText("stop", Array.Empty<SubmitAttachment>());
            Assert.True(RunUntil(() => !character.isSpeaking && bargeIns > 0, 3));
            Assert.Equal(1, bargeIns);
            Assert.True(RunUntil(() => Servers().Contains("<< character.speech.stop speechId=resp_"), 3));
            if (input == "ptt") ui.onPTTStop();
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
            appLoop.windowsUIController.ElectronUI.onCharacterOutboundEffect(id);
            Player.Frame();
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
            appLoop.windowsUIController.ElectronUI.onSetViewMode(token);
            Player.Frame();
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
            ElectronProcessManager ui = appLoop.windowsUIController.ElectronUI;
            ui.onOutputVolumeChanged(0.25f);
            ui.onStreamingModeChanged(true);
            ui.onCharacterMusicChanged(false);
            ui.onColourfulBackgroundChanged(false);
            ui.onPTTKeyChanged((int)KeyCode.F9, (int)KeyCode.LeftControl);
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("Settings_OutputVolume", 1f));
        });
        // The next start: a fresh player loading what the last run saved.
        Player.Restart();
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
            ElectronProcessManager ui = appLoop.windowsUIController.ElectronUI;
            ui.onLoginGuest();
            Assert.True(RunUntil(() => !string.IsNullOrEmpty(appLoop.appData.authToken), 5));
            ui.onSetViewMode("onboarding-right");
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            Assert.True(RunUntil(() => character.isSpeaking, 5)); // the scripted greeting, lip-synced
            Assert.Equal(AppData.UIMode.OnboardingRight, appLoop.appData.uiMode);

            ui.onMarkOnboardingComplete();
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
            ElectronProcessManager ui = appLoop.windowsUIController.ElectronUI;
            SceneLoop yuki = SceneLoop.INSTANCE;
            Assert.True(RunUntil(() => appLoop.CharacterCatalog.Count > 0, 5));
            ui.onCharacterChanged("kai");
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
    public void J9_ATextTurnNamingAnEffectPlaysItBeforeTheReply()
    {
        WithApp(appLoop =>
        {
            GameObject effect = SceneLoop.INSTANCE.sceneData.effectsData.effectsEntries.Single(e => e.id == Effect).effect;
            SignIn(appLoop).onSubmitText("effect:" + Effect + " look", Array.Empty<SubmitAttachment>());
            Assert.True(RunUntil(() => effect.activeSelf && SceneLoop.INSTANCE.sceneData.characterData.isSpeaking, 5));
            Assert.Equal(PlayState.Playing, effect.GetComponent<PlayableDirector>().state);
            Assert.Contains(">> effect.start id=" + Effect, Servers());
        }, withEffect: true);
    }

    [Fact]
    public void J8_ABargeInAfterAFinishedReplyReportsNoMorePlayedThanReceived()
    {
        WithApp(appLoop =>
        {
            ElectronProcessManager ui = SignIn(appLoop);
            ui.onSubmitText(new string('a', 40), Array.Empty<SubmitAttachment>()); // a 2 s reply, played to its end
            Assert.True(RunUntil(() => Lines().Any(l => l.StartsWith("Unity: SendCharacterSpeechIsCompleted speechId:resp_")), 8));
            ui.onSubmitText(new string('a', 200), Array.Empty<SubmitAttachment>());
            Assert.True(RunUntil(() => SceneLoop.INSTANCE.sceneData.characterData.isSpeaking, 5));
            RunUntil(() => false, 0.5);
            ui.onSubmitText("stop", Array.Empty<SubmitAttachment>());
            var sent = new Regex(@">> response\.done id=(\S+) \((\d+) of \d+ ms sent, stopped\)");
            Match received = null, played = null;
            Assert.True(RunUntil(() => (received = sent.Match(Servers())).Success
                && (played = Regex.Match(Servers(), $@"<< character\.speech\.stop speechId={received.Groups[1].Value} playedMs=(\d+)")).Success, 5));
            Assert.InRange(long.Parse(played.Groups[1].Value), 1, long.Parse(received.Groups[2].Value));
        });
    }

    [Fact]
    public void J23_UnpluggedSpeakersAreReportedAndTheNextReplyPlaysWhenTheyAreBack()
    {
        WithApp(appLoop =>
        {
            ElectronProcessManager ui = SignIn(appLoop);
            try
            {
                DeviceHost.Do(new[] { "unplug" });
                Assert.True(RunUntil(() => AudioDeviceHealth.SpeakerIssue != AudioDeviceIssue.None, 2));
                DeviceHost.Do(new[] { "plug" });
                ui.onSubmitText("hi", Array.Empty<SubmitAttachment>());
                Assert.True(RunUntil(() => SceneLoop.INSTANCE.sceneData.characterData.isSpeaking, 5));
                Assert.Equal(AudioDeviceIssue.None, AudioDeviceHealth.SpeakerIssue);
                Assert.True(NativeAudioRender.IsRendering);
            }
            finally
            {
                DeviceHost.Do(new[] { "plug" });
            }
        });
    }

    [Fact]
    public void J13_WithTheCameraOnATextTurnSendsACameraFrame()
    {
        WithApp(appLoop =>
        {
            ElectronProcessManager ui = SignIn(appLoop);
            ui.onCameraEnabledChanged(true);
            Assert.True(RunUntil(() => Servers().Contains("<< camera frame"), 8)); // the frame on activation
            ui.onSubmitText("what do you see", Array.Empty<SubmitAttachment>());
            Assert.True(RunUntil(() => Servers().Contains("<< send-text"), 5));
            string turn = Servers().Substring(Servers().LastIndexOf("<< camera frame"));
            Assert.Contains("<< send-text \"what do you see\"", turn); // the turn's frame went before its text
            Assert.Equal(2, Regex.Matches(Servers(), "<< camera frame").Count);
            Assert.DoesNotContain(Lines(), l => l.Contains("frame_timeout"));
        });
    }

    [Fact]
    public void J60_TheCharacterLooksWhereTheWebcamSeesTheUsersFace()
    {
        WithApp(appLoop =>
        {
            // As a scene author places them: the user's face from the webcam, and the character's gaze target following it.
            SceneData scene = SceneLoop.INSTANCE.sceneData;
            Camera camera = scene.mainCamera;
            var go = new GameObject("UserFace");
            go.SetActive(false);
            UserFace face = go.AddComponent<UserFace>();
            face.camera = camera;
            face.faceTrackerCameraOrigin = camera.transform;
            face.userFaceObject = new GameObject("UserFaceObject").transform;
            UserFaceGazeTarget gaze = go.AddComponent<UserFaceGazeTarget>();
            gaze.userFace = face;
            gaze.sceneData = scene;
            gaze.gazeTarget = scene.characterData.gazeData.gazeTarget = new GameObject("GazeTarget").transform;
            go.SetActive(true);
            appLoop.windowsUIController.ElectronUI.onCameraEnabledChanged(true);
            try
            {
                DeviceHost.Do(new[] { "face", "0.2", "0.5", "0.25" });
                Assert.True(RunUntil(() => camera.transform.InverseTransformPoint(gaze.gazeTarget.position).x < -0.5f, 5));
                DeviceHost.Do(new[] { "face", "0.8", "0.5", "0.25" });
                Assert.True(RunUntil(() => camera.transform.InverseTransformPoint(gaze.gazeTarget.position).x > 0.5f, 5));
            }
            finally
            {
                DeviceHost.Do(new[] { "face", "none" });
            }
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

    // The web UI's "login as guest" for a returning user; then Pipecat's session is up.
    ElectronProcessManager SignIn(WindowsAppLoop appLoop)
    {
        LoginService.MarkOnboardingComplete();
        appLoop.windowsUIController.ElectronUI.onLoginGuest();
        Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady, 5));
        return appLoop.windowsUIController.ElectronUI;
    }

    static float[] Tone(int rate, float seconds) =>
        Enumerable.Range(0, (int)(rate * seconds)).Select(i => 0.5f * (float)Math.Sin(i * 2 * Math.PI * 220 / rate)).ToArray();
}
