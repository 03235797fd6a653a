using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;
using Xunit;

// J53: the render app (the player's own render scene) replays a BVH+CSV animation over a WAV and writes the video
// (through ffmpeg), the played WAV and the re-exported BVH/CSV, then quits with 0; a missing WAV quits with 1.
public class RenderStartTests
{
    static string Inputs([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "RenderStart");

    static int RunRender(params string[] args)
    {
        Player.Reset();
        string[] processArgs = Environment.GetCommandLineArgs();
        try
        {
            Render.Boot(args);
            var clock = Stopwatch.StartNew();
            while (!Player.QuitRequested && clock.Elapsed.TotalSeconds < 60)
            {
                Player.Frame(Render.FrameTime);
            }
            Assert.True(Player.QuitRequested, "the render app quits");
            return Player.ExitCode;
        }
        finally
        {
            Render.PassCommandLine(processArgs);
            Player.Reset();
        }
    }

    [Fact]
    public void TheBvhAndCsvAnimationIsRenderedToVideoWavBvhAndCsv()
    {
        string inputs = Inputs();
        string output = Path.Combine(Path.GetTempPath(), "RenderStartTests-" + Guid.NewGuid().ToString("N"));
        try
        {
            string video = Path.Combine(output, "video.mp4");
            int exitCode = RunRender("--wav", Path.Combine(inputs, "in.wav"), "-o", video, "--width", "64", "--height", "64",
                "--bvh", Path.Combine(inputs, "anim.bvh"), "--csv", Path.Combine(inputs, "anim.csv"),
                "--output-bvh-path", Path.Combine(output, "anim.bvh"), "--output-csv-path", Path.Combine(output, "anim.csv"));

            Assert.Equal(0, exitCode);
            Assert.True(new FileInfo(video).Length > 0);
            Assert.Equal("RIFF", File.ReadAllText(video + ".wav")[..4]);
            Assert.Contains("Frames: 15\n", File.ReadAllText(Path.Combine(output, "anim.bvh")));
            string[] csv = File.ReadAllLines(Path.Combine(output, "anim.csv"));
            Assert.Equal(16, csv.Length); // header + 15 frames
            Assert.StartsWith("eyeBlinkLeft,", csv[0]);

            Assert.Equal(1, RunRender("--wav", Path.Combine(inputs, "missing.wav"), "-o", video,
                "--bvh", Path.Combine(inputs, "anim.bvh"), "--csv", Path.Combine(inputs, "anim.csv")));
        }
        finally
        {
            if (Directory.Exists(output))
            {
                Directory.Delete(output, true);
            }
        }
    }
}
