using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J2: the desktop app's start scene (the player's own scene building) boots WindowsAppLoop, with its web UI, to the idle
// character.
public class DesktopStartTests
{
    [Fact]
    public void TheDesktopStartSceneBootsToTheIdleCharacter()
    {
        Player.Reset();
        var log = new List<string>();
        Application.LogCallback record = (condition, stackTrace, type) =>
        {
            lock (log) log.Add(type + " " + condition);
        };
        Application.logMessageReceivedThreaded += record;
        try
        {
            Desktop.Boot();
            var clock = Stopwatch.StartNew();
            while (!(SceneLoop.INSTANCE != null && SceneLoop.INSTANCE.sceneData.inited) && clock.Elapsed.TotalSeconds < 10)
            {
                Player.Frame(1f / 30f);
            }
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            int before = AICharacterController.GetLastReadFrameNumber(character);
            var frameTimes = new List<float>();
            for (int i = 0; i < 10; i++)
            {
                System.Threading.Thread.Sleep(10);
                Player.Frame(1f / 30f);
                frameTimes.Add(character.animationData.aiJobData.currentFrameTime.Value);
            }
            int after = AICharacterController.GetLastReadFrameNumber(character);

            string[] lines;
            lock (log) lines = log.ToArray();
            foreach (string mark in new[] { "[Boot] app-loop awake", "[Boot] models loaded", "[Boot] app-loop awake done",
                         "Unity: start scene is loaded", "Unity: SceneLoader.LoadCharacterScene: scene loaded. Id: " + Desktop.StartSceneId })
            {
                Assert.Contains(lines, l => l.EndsWith(mark));
            }
            // The web UI's page folder is where the app looks: it initialises with no error (and no message box).
            Assert.Contains(lines, l => l.StartsWith("Log [WebUI] initialize rc=0 "));
            Assert.DoesNotContain(lines, l => l.Contains("[WebUI] init failed"));
            Assert.True(character.animationData.inited);
            for (int i = 1; i < frameTimes.Count; i++)
            {
                Assert.True(frameTimes[i] > frameTimes[i - 1], "the character's playable graph is updated every frame");
            }
            Assert.True(after > before, "the idle clip plays on (30 fps on the playback clock)");
            Assert.Equal(CharacterAnimationData.CharacterAnimationBufferState.IDLE, character.animationData.bodyBufferState);
            // Exceptions only where a native library is not there yet.
            Assert.DoesNotContain(lines, l => l.StartsWith("Exception") &&
                !l.Contains("EntryPointNotFoundException") && !l.Contains("DllNotFoundException"));
        }
        finally
        {
            Application.logMessageReceivedThreaded -= record;
            Application.Quit();
            Player.Run(1);
        }
    }
}
