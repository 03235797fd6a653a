using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The character's speech audio: played through the streaming ring (J5, J10), resampled for generation (J10),
// and dumped to WAV files by the conversation recorder (J75).
public class AudioTests
{
    [Fact]
    public void StreamedSpeechPlaysBackUnchangedThroughTheRing()
    {
        Player.Reset();
        const int rate = 24000;
        float[] speech = Enumerable.Range(0, rate * 10).Select(i => (float)Math.Sin(i * 0.003) * 0.5f + 0.01f).ToArray();
        var go = new GameObject("character");
        var source = go.AddComponent<AudioSource>();
        var player = go.AddComponent<UnityCharacterAudioPlayer>();
        player.audioSource = source;

        player.StartPlay(new NativeArray<float>(speech.Take(rate).ToArray(), Allocator.Persistent), rate);
        // 9 s more than the 8 s ring holds at once: the rest waits until the playhead frees space
        player.AppendSamples(new NativeArray<float>(speech.Skip(rate).ToArray(), Allocator.Persistent));
        Assert.Equal(10.05f, player.RemainingTimeSec, 3);   // the speech behind its 50 ms lead

        var played = new List<float>();
        AudioClip clip = source.clip;
        var buffer = new float[clip.samples];
        int previous = source.timeSamples;
        for (int frame = 0; frame < 11 * 30; frame++)
        {
            Player.Frame(1f / 30f);
            int now = source.timeSamples;
            int count = (now - previous + clip.samples) % clip.samples;
            var chunk = new float[count];
            clip.GetData(chunk, previous);
            played.AddRange(chunk);
            previous = now;
        }

        Assert.True(player.IsFinished());
        // 50 ms of lead silence, then the speech sample for sample, then silence again
        int lead = rate / 20;
        Assert.All(played.Take(lead), s => Assert.Equal(0f, s));
        Assert.Equal(speech, played.Skip(lead).Take(speech.Length));
        Assert.All(played.Skip(lead + speech.Length), s => Assert.Equal(0f, s));
        clip.GetData(buffer, 0);
        Assert.All(buffer, s => Assert.Equal(0f, s));
    }

    [Fact]
    public void InterruptDropsTheUnplayedSpeech()
    {
        Player.Reset();
        var go = new GameObject("character");
        var source = go.AddComponent<AudioSource>();
        var player = go.AddComponent<UnityCharacterAudioPlayer>();
        player.audioSource = source;
        player.StartPlay(new NativeArray<float>(Enumerable.Repeat(0.3f, 48000).ToArray(), Allocator.Persistent), 24000);
        Player.Frame(1f / 30f);
        Assert.False(player.IsFinished());

        player.Interrupt();
        player.AppendSamples(new NativeArray<float>(new float[2400], Allocator.Persistent));  // dropped while stopped
        Assert.True(player.IsFinished());
        Assert.Equal(0f, player.RemainingTimeSec);
    }

    [Fact]
    public void A48kHzSineIsResampledTo24kHzForGeneration()
    {
        var processor = new AudioGenerationProcessor(24000);
        var batches = new List<AudioBatch>();
        processor.OnAudioDataReadyBatch += batches.Add;
        float[] sine48 = Enumerable.Range(0, 48000).Select(i => (float)Math.Sin(2 * Math.PI * 440 * i / 48000)).ToArray();
        processor.ProcessAudioDelta("s", sine48, 48000);
        processor.ProcessAllAudioReceived("s");

        float[] resampled = batches.SelectMany(b => b.audioData).Take(24000).ToArray();
        Assert.Equal(24000, batches.Sum(b => b.originalAudioLength));
        for (int i = 0; i < resampled.Length; i++)
            Assert.Equal(Math.Sin(2 * Math.PI * 440 * i / 24000), resampled[i], 3);
    }

    [Fact]
    public void ConversationTurnsAreSavedAsNumberedWavFiles()
    {
        Player.Reset();
        string basePath = Path.Combine(Path.GetTempPath(), "animates-session-" + Guid.NewGuid().ToString("N"));
        var recorder = new AudioSessionRecorder();
        recorder.StartSession(basePath);
        int saved = 0; // a file is whole once the recorder logs it saved
        Application.LogCallback onSaved = (message, _, _) => { if (message.StartsWith("Session saved")) saved++; };
        Application.logMessageReceivedThreaded += onSaved;
        var user = Enumerable.Range(0, 1600).Select(i => (float)Math.Sin(i * 0.05) * 0.7f).ToList();
        float[] character = Enumerable.Range(0, 2400).Select(i => (float)Math.Cos(i * 0.02) * 0.4f).ToArray();

        recorder.StartUserAudio(16000);
        recorder.AddUserAudio(user.Take(1000).ToList());
        recorder.AddUserAudio(user.Skip(1000).ToList());
        recorder.EndUserAudio();
        recorder.StartCharacterAudio(24000);
        recorder.AddCharacterAudio(character, 2000);
        recorder.AddCharacterAudio(character.Skip(2000).ToArray());
        recorder.EndCharacterAudio();

        string sessionDir = Directory.GetDirectories(basePath).Single();
        string userWav = Path.Combine(sessionDir, "001_user.wav");
        string characterWav = Path.Combine(sessionDir, "002_character.wav");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (saved < 2 && DateTime.UtcNow < deadline)
            Player.Frame(1f / 30f);
        Application.logMessageReceivedThreaded -= onSaved;

        var (userRead, userRate) = WavFileReader.Read(userWav);
        var (characterRead, characterRate) = WavFileReader.Read(characterWav);
        Directory.Delete(basePath, true);
        Assert.Equal(16000, userRate);
        Assert.Equal(24000, characterRate);
        Assert.Equal(user.Count, userRead.Length);
        Assert.Equal(character.Length, characterRead.Length);
        for (int i = 0; i < user.Count; i++) Assert.True(Math.Abs(user[i] - userRead[i]) < 1e-4f);
        for (int i = 0; i < character.Length; i++) Assert.True(Math.Abs(character[i] - characterRead[i]) < 1e-4f);
    }
}
