using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
        });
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
        });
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

    [Fact]
    public void J9_ATextTurnNamingAnEffectPlaysItBeforeTheReply()
    {
        WithApp(appLoop =>
        {
            GameObject effect = SceneLoop.INSTANCE.sceneData.effectsData.effectsEntries.Single(e => e.id == Effect).effect;
            SignIn(appLoop);
            Desktop.Do($"input send-to-unity 0x83 {{\"text\":\"effect:{Effect} look\"}}");
            Assert.True(RunUntil(() => effect.activeSelf && SceneLoop.INSTANCE.sceneData.characterData.isSpeaking, 5));
            Assert.Equal(PlayState.Playing, effect.GetComponent<PlayableDirector>().state);
            Assert.Contains(">> effect.start id=" + Effect, Servers());
        });
    }

    [Fact]
    public void J8_ABargeInAfterAFinishedReplyReportsNoMorePlayedThanReceived()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            Desktop.Do($"input send-to-unity 0x83 {{\"text\":\"{new string('a', 40)}\"}}"); // a 2 s reply, played to its end
            Assert.True(RunUntil(() => Lines().Any(l => l.StartsWith("Unity: SendCharacterSpeechIsCompleted speechId:resp_")), 8));
            Desktop.Do($"input send-to-unity 0x83 {{\"text\":\"{new string('a', 200)}\"}}");
            Assert.True(RunUntil(() => SceneLoop.INSTANCE.sceneData.characterData.isSpeaking, 5));
            RunUntil(() => false, 0.5);
            Desktop.Do("input send-to-unity 0x83 {\"text\":\"stop\"}");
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
            SignIn(appLoop);
            try
            {
                Desktop.Do("unplug");
                Assert.True(RunUntil(() => SpeakerStatus() == "unavailable", 2)); // what the pages are told
                Desktop.Do("plug");
                Desktop.Do("input send-to-unity 0x83 {\"text\":\"hi\"}");
                Assert.True(RunUntil(() => SceneLoop.INSTANCE.sceneData.characterData.isSpeaking && SpeakerStatus() == "none", 5));
                Assert.True(NativeAudioRender.IsRendering);
            }
            finally
            {
                Desktop.Do("plug");
            }
        });
    }

    // J24: the same unplug reaches Unity's audio engine; its watchdog (one per process: a fresh app, the README's start)
    // resets the engine once the speakers are back and re-opens the character's audio player.
    [Fact]
    public void J24_UnityAudioEngineRecoversWhenTheSpeakersAreBackAndTheAudioPlayerReopens()
    {
        string folder = Path.Combine(Path.GetTempPath(), "J24-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { typeof(Desktop).Assembly.Location, "desktop", "--servers",
                "unplug", "wait speaker → EngineDown 10", "plug", "wait engine recovered 20" })
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["TMPDIR"] = folder; // its own player folder
            using var app = System.Diagnostics.Process.Start(start);
            var log = app.StandardOutput.ReadToEndAsync();
            app.StandardError.ReadToEndAsync();
            Assert.True(app.WaitForExit(90_000), "the app quits");
            string recovered = log.Result.Substring(log.Result.IndexOf("[Host] plug"));
            Assert.Contains("[AudioEngineRecovery] audio engine recovered on attempt 1\n", recovered);
            Assert.Contains("[NativeAudioRender] rendering on 'Stand-in Speakers'", recovered);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void J13_WithTheCameraOnATextTurnSendsACameraFrame()
    {
        WithApp(appLoop =>
        {
            SignIn(appLoop);
            OpenSettings();
            Desktop.Do("settings send-to-unity 0xa6 {\"enabled\":true}"); // Camera
            Assert.True(RunUntil(() => Servers().Contains("<< camera frame"), 8)); // the frame on activation
            Desktop.Do("input send-to-unity 0x83 {\"text\":\"what do you see\"}");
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
            SignInAsGuest(appLoop);
            OpenSettings();
            Desktop.Do("settings send-to-unity 0xa6 {\"enabled\":true}"); // Camera
            try
            {
                Desktop.Do("face 0.2 0.5 0.25");
                Assert.True(RunUntil(() => camera.transform.InverseTransformPoint(gaze.gazeTarget.position).x < -0.5f, 5));
                Desktop.Do("face 0.8 0.5 0.25");
                Assert.True(RunUntil(() => camera.transform.InverseTransformPoint(gaze.gazeTarget.position).x > 0.5f, 5));
            }
            finally
            {
                Desktop.Do("face none");
            }
        });
    }

    // A returning user's guest sign-in; then Pipecat's session is up.
    static void SignIn(WindowsAppLoop appLoop)
    {
        SignInAsGuest(appLoop);
        Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady, 5));
    }

    // The speaker's issue in the last audio-device-status the pages were sent.
    string SpeakerStatus() =>
        Regex.Match(Lines().LastOrDefault(l => l.StartsWith("[page ") && l.Contains("\"audio-device-status\"")) ?? "", "\"speaker\":\\{\"issue\":\"(\\w+)\"").Groups[1].Value;

    static float[] Tone(int rate, float seconds) =>
        Enumerable.Range(0, (int)(rate * seconds)).Select(i => 0.5f * (float)Math.Sin(i * 2 * Math.PI * 220 / rate)).ToArray();
}
