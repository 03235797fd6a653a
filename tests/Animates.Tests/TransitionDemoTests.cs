using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

// J73: AnimationTransitionTest placed as a scene author would, beside the player's placeholder character and a camera,
// with a Hips-rooted walk of 3 s (Data/walk.bvh: 30 cm/s forward) as both clips. It clones the character twice and
// plays the walk's end into its start: crossfade on the character, spring offsets and velocity decay on the clones.
public class TransitionDemoTests(ITestOutputHelper output)
{
    static string Walk([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "Data", "walk.bvh");

    [Fact]
    public void TheThreeCharactersPlayTheirTransitions()
    {
        Player.Reset();
        var errors = new List<string>();
        Application.LogCallback onLog = (message, _, type) =>
        {
            if (type == LogType.Exception || type == LogType.Error) errors.Add(message);
        };
        Application.logMessageReceivedThreaded += onLog;
        try
        {
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var scene = new GameObject("Scene"); // built inactive and woken, as a loaded scene
            scene.SetActive(false);
            CharacterData character = Character.NewCharacter(scene.transform);
            // The demo plays its buffers with no turn running (IDLE): a character whose node-weight controller hands the
            // idle body to the Animator would show the Animator's idle pose, so the author places one without it.
            UnityEngine.Object.DestroyImmediate(character.GetComponent<AnimatorNodeTargetWeightController>());
            var demo = new GameObject("Transition Demo").AddComponent<AnimationTransitionTest>();
            demo.bvhAsset1 = demo.bvhAsset2 = new TextAsset(File.ReadAllText(Walk()));
            demo.characterData = character;
            scene.SetActive(true);

            // The hips' forward (z) position of the crossfade, spring and decay characters, frame by frame, for the
            // 6 s the demo plays (at most 30 frames a second, as the player's frames are paced).
            var z = new List<float[]>();
            var clock = Stopwatch.StartNew();
            for (int frame = 1; clock.Elapsed.TotalSeconds < 7; frame++)
            {
                Player.Frame(1f / 30f);
                Thread.Sleep(Math.Max(0, (int)(frame * 1000 / 30 - clock.ElapsedMilliseconds)));
                var characters = (List<CharacterData>)typeof(AnimationTransitionTest).GetField("characterDatas",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(demo);
                z.Add(characters.Select(c => c.animationData.bonesMapping.targetBones[0].localPosition.z).ToArray());
            }
            for (int f = 0; f < z.Count; f += 5)
            {
                output.WriteLine($"frame {f,3}: crossfade {z[f][0]:F3}  spring {z[f][1]:F3}  decay {z[f][2]:F3}");
            }

            Assert.Empty(errors);
            Assert.Equal(3, scene.GetComponentsInChildren<CharacterData>().Length +
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g.GetComponent<CharacterData>() != null));
            // (Playback follows the wall clock (PlaybackClock): frames are compared across the characters, not to times.)
            // The crossfade leaves the walk before its end, blending toward its start while the others still walk on
            // to the end, where they cut to the start.
            int blend = z.FindIndex(f => f[0] < f[1] - 0.01f);
            int cut = z.FindIndex(f => f[2] < f[1] - 0.01f);
            Assert.True(blend > 0 && cut > blend && z[blend][1] == z[blend][2]);
            Assert.True(z.Take(cut).Max(f => f[0]) < z.Take(cut).Max(f => f[1]) - 0.05f);
            // At the cut both leave the walk's end; velocity decay drops back at once, the spring eases back, and then
            // both follow the walk's start alike.
            Assert.True(z[cut - 1][1] > 0.8f);
            Assert.Contains(z.Skip(cut), f => f[1] - f[2] > 0.1f);
            Assert.Contains(z.Skip(cut), f => Math.Abs(f[1] - f[2]) < 0.005f && f[1] < 0.5f);
        }
        finally
        {
            Application.logMessageReceivedThreaded -= onLog;
            Player.Reset();
        }
    }

    // AnimationTransitionPrimitiveTest: a transition asked while the demo is paused (time scale 0) leaves the result
    // object at a real position when the demo plays on.
    [Fact]
    public void ThePrimitiveDemoTransitionsWhilePaused()
    {
        Player.Reset();
        try
        {
            var demo = new GameObject("Primitive Demo").AddComponent<AnimationTransitionPrimitiveTest>();
            Transform New(string name) => new GameObject(name).transform;
            demo.animatedTarget1 = New("1"); demo.animatedTarget2 = New("2"); demo.animatedTarget3 = New("3");
            demo.object3 = New("dummy 1"); demo.object4 = New("result"); demo.object5 = New("dummy 2");
            demo.transitionTime = 1f;
            demo.timeScale = 0f;
            demo.doTransition = true;
            Player.Frame(1f / 30f);
            demo.timeScale = 1f;
            for (int i = 0; i < 10; i++) Player.Frame(1f / 30f);
            Vector3 p = demo.object4.position;
            Assert.True(float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z), p.ToString());
        }
        finally
        {
            Player.Reset();
        }
    }
}
