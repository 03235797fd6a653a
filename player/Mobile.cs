using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Plugins.Graphics.Controllers;
using TalkingHead.Plugin;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

// The mobile/macOS app's start (JOBS.md J33-J50): the start scene with NativeApp under the SceneLoader, then the native
// host's part: it calls the callbacks Unity handed it (NativeApi.HostDelegates) with the commands given on the command
// line or in a script file (--script FILE), one command per argument or line, and prints every notification it gets.
// Commands: `<Callback> args…` calls the registered callback of that name (HostNativeAPI/WardrobeHostNativeApi/…
// delegate type without "Delegate"; a text argument is passed as a C string, `@file` as that file's text);
// `speak <speechId> <file.wav>` streams the WAV through AppendInferenceSpeech and CompleteInferenceSpeech;
// `wait <Notification> [seconds]` runs frames until the host receives it; `frames <n>` runs n frames.
public static class Mobile
{
    public const string SceneId = "yuki";
    public const string EffectId = Character.EffectId;
    public const string OutfitId = "witch";

    // Every notification the host received, printed as it arrives.
    public static readonly List<string> Received = new List<string>();

    // Where the notifications that follow the last host call start (what `wait` looks at).
    static int since;

    public static int Run(string[] args)
    {
        int i = Array.IndexOf(args, "--script");
        IEnumerable<string> commands = i >= 0 && i + 1 < args.Length
            ? File.ReadAllLines(args[i + 1]).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
            : args;
        Boot();
        foreach (string command in commands)
        {
            Do(command);
        }
        Application.Quit();
        Player.Run(1);
        return Player.ExitCode;
    }

    // Listens as the host, registers the character scene and plays the start scene; returns its NativeApp.
    public static NativeApp Boot()
    {
        NativeApi.HostNotified -= Receive;
        NativeApi.HostNotified += Receive;
        lock (Received) Received.Clear();
        since = 0;
        NativeApp app = null;
        ProjectGraphics.UsePipeline();
        CharactersBuildConfig config = Character.Register(SceneId);
        Assets.RegisterScene(config.scenes[0].sceneRef.AssetGUID, _ => BuildCharacterScene(SceneId));
        Player.Boot(() => app = BuildStartScene(), typeof(NativeApp).Assembly);
        return app;
    }

    static void Receive(string name, object[] args)
    {
        string line = $"[Host] <- {name}({string.Join(", ", args.Select(Show))})";
        lock (Received) Received.Add(line);
        Console.WriteLine(line);
    }

    // The start scene: the conversation controller with local generation, the SceneLoader's GameObject holding
    // NativeApp (its listener) and the SwiftUI overlay controller, and the bridges' bootstraps.
    public static NativeApp BuildStartScene()
    {
        var defaults = ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        defaults.name = "DefaultGenerationSettings";

        AnimationGenerationController local = Root<AnimationGenerationController>("AnimationGeneration");
        AnimationConversationController animation = Root<AnimationConversationController>("AnimationConversation");
        animation.generationSettings = defaults;
        animation.idleGenerationSettings = defaults;
        typeof(AnimationConversationController).GetField("animationGenerationController",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(animation, local);

        NativeApp app = Root<NativeApp>("SceneLoader");
        SceneLoader sceneLoader = app.gameObject.AddComponent<SceneLoader>();
        sceneLoader.camera = Desktop.LoaderCamera(sceneLoader);
        sceneLoader.characterBuildConfigRef = Character.BuildConfigRef;
        app.gameObject.AddComponent<NativeSwiftUIOverlayController>();
        app.sceneLoader = sceneLoader;
        app.animationConversationController = animation;

        GameObject bridges = Root<WardrobeNativeApiBootstrap>("NativeApiBootstraps").gameObject;
        bridges.AddComponent<BackgroundsNativeApiBootstrap>();
        bridges.AddComponent<GrokNativeApiBootstrap>();
        bridges.AddComponent<AnalyticsNativeApiBootstrap>();
        GraphicsQualityController quality = ProjectGraphics.NewQualityController();

        foreach (Component c in new Component[] { local, animation, app, bridges.transform, quality })
        {
            c.gameObject.SetActive(true);
        }
        return app;
    }

    // The character scene as Character builds it, plus what the host's calls reach in it: the launch configurator on the
    // character and a second background.
    public static SceneData BuildCharacterScene(string id)
    {
        SceneData sceneData = Character.BuildScene(id);
        sceneData.characterData.gameObject.AddComponent<BaseLaunchConfigurator>();

        SceneBackgroundsData backgrounds = sceneData.sceneBackgroundsData;
        var nightObject = new GameObject("Night");
        nightObject.SetActive(false);
        nightObject.transform.SetParent(backgrounds.backgroundContainer, false);
        StaticCharacterBackground night = nightObject.AddComponent<StaticCharacterBackground>();
        night.volumetrics = new VLB.VolumetricLightBeamSD[0];
        night.particles = new ParticleSystemRenderer[0];
        night.volumes = new Volume[0];
        nightObject.SetActive(true);
        backgrounds.backgrounds.Add(night);
        return sceneData;
    }

    // One host command (see the top of this file).
    public static void Do(string command)
    {
        string[] words = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Console.WriteLine("[Host] " + command);
        if (words[0] != "wait") lock (Received) since = Received.Count;
        switch (words[0])
        {
            case "frames":
                Player.Run(int.Parse(words[1]));
                break;
            case "wait":
                float seconds = words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 30f;
                if (!Wait(words[1], seconds)) Console.WriteLine($"[Host] no {words[1]} within {seconds} s");
                break;
            case "speak":
                Speak(words[1], words[2]);
                break;
            default:
                object result = Call(words[0], words.Skip(1).ToArray());
                if (result != null) Console.WriteLine($"[Host] {words[0]} -> {Show(result)}");
                Player.Run(1);
                break;
        }
    }

    // Runs frames until the host has received the notification (by name), or the time is up.
    public static bool Wait(string notification, float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Func<bool> received = () => { lock (Received) return Received.Skip(since).Any(l => l.StartsWith($"[Host] <- {notification}(")); };
        Player.Run(() => received() || clock.Elapsed.TotalSeconds > seconds);
        return received();
    }

    // Streams a WAV as the host streams speech: 100 ms chunks, one a frame, then the speech is complete.
    public static void Speak(string speechId, string wavPath)
    {
        (float[] samples, int sampleRate) = WavFileReader.Read(wavPath);
        Console.WriteLine($"[Host] {wavPath}: {samples.Length} samples at {sampleRate} Hz");
        Speak(speechId, samples, sampleRate);
    }

    public static void Speak(string speechId, float[] samples, int sampleRate)
    {
        int chunk = sampleRate / 10;
        GCHandle audio = GCHandle.Alloc(samples, GCHandleType.Pinned);
        try
        {
            for (int start = 0; start < samples.Length; start += chunk)
            {
                Call("AppendInferenceSpeech", speechId, audio.AddrOfPinnedObject() + start * sizeof(float), Math.Min(chunk, samples.Length - start));
                Player.Run(1);
            }
        }
        finally
        {
            audio.Free();
        }
        Call("CompleteInferenceSpeech", speechId);
    }

    // Calls the callback Unity registered under `name`, converting each argument to the delegate's parameter type.
    public static object Call(string name, params object[] args)
    {
        Delegate callback = NativeApi.HostDelegates.Values.FirstOrDefault(d => d.GetType().Name == name + "Delegate");
        if (callback == null)
        {
            Console.WriteLine($"[Host] no callback {name} is registered");
            return null;
        }
        var parameters = callback.Method.GetParameters();
        var values = new object[parameters.Length];
        var strings = new List<IntPtr>();
        try
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                object arg = i < args.Length ? args[i] : null;
                Type type = parameters[i].ParameterType;
                if (arg is string s && type == typeof(IntPtr))
                {
                    IntPtr text = Marshal.StringToCoTaskMemUTF8(s.StartsWith("@") ? File.ReadAllText(s.Substring(1)) : s);
                    strings.Add(text);
                    values[i] = text;
                }
                else if (arg is string v)
                {
                    values[i] = Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
                }
                else
                {
                    values[i] = arg ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
                }
            }
            return callback.DynamicInvoke(values);
        }
        finally
        {
            strings.ForEach(Marshal.FreeCoTaskMem);
        }
    }

    static string Show(object value) => value switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        HostNativeAPI.SharedVector3 v => $"({v.x:0.###}, {v.y:0.###}, {v.z:0.###})",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    static T Root<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }
}
