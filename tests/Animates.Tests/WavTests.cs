using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The microphone record test's WAV writer (J74) read back by the render app's WAV reader (J51); the hosts' WAV commands.
public class WavTests
{
    [Theory] // a WAV the reader refuses (stereo) is reported as a missing one: the message and exit 1
    [InlineData("desktop", "say")]
    [InlineData("desktop", "play")]
    [InlineData("mobile", "speak stereo")]
    [InlineData("mobile", "generate")]
    [InlineData("mobile", "music")]
    public void AStereoWavGivenToAHostCommandExitsWith1(string app, string command)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, ToWavConverter.Save(Enumerable.Repeat(0.1f, 4800).ToList(), 24000, 2));
        UnityEngine.StandIn.Player.Reset();
        int exitCode = app == "desktop" ? SingleInstanceTests.RunDesktop($"{command} {path}") : Mobile.Run(new[] { $"{command} {path}" });
        File.Delete(path);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void SavedWavReadsBackAsTheSamePcm()
    {
        var samples = Enumerable.Range(0, 1000).Select(i => (float)System.Math.Sin(i * 0.05) * 0.8f).ToList();
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, ToWavConverter.Save(samples, 22050, 1));
        var (read, sampleRate) = WavFileReader.Read(path);
        File.Delete(path);
        Assert.Equal(22050, sampleRate);
        Assert.Equal(samples.Count, read.Length);
        for (int i = 0; i < read.Length; i++) Assert.True(System.Math.Abs(samples[i] - read[i]) < 1e-4f);
    }

    [Fact]
    public void TrimSilenceKeepsTheLoudPart()
    {
        var samples = new List<float> { 0f, 0.001f, 0.5f, -0.6f, 0.002f, 0f };
        ToWavConverter.TrimSilence(samples, 0.01f);
        Assert.Equal(new[] { 0.5f, -0.6f }, samples);
    }
}
