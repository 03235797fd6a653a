using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Animation;
using TalkingHead.Plugin;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using UnityEngine.Timeline;

// The mobile/macOS app's start (JOBS.md J33-J50): the start scene with NativeApp under the SceneLoader, then the native
// host's part: it calls the callbacks Unity handed it (NativeApi.HostDelegates) with the commands given on the command
// line or in a script file (--script FILE), one command per argument or line, and prints every notification it gets.
// Commands: `<Callback> args…` calls the registered callback of that name (HostNativeAPI/WardrobeHostNativeApi/…
// delegate type without "Delegate"; a text argument is passed as a C string, `@file` as that file's text);
// `speak <speechId> <file.wav>` streams the WAV through AppendInferenceSpeech and CompleteInferenceSpeech;
// `generate <file.wav>` plays the WAV with the host's own frames (PlayCharacterSpeech, then the Append* calls);
// `music <file.wav>` streams the WAV through SubmitMusicAudio in real time; `GetBackgroundNames` prints the names;
// `wait <Notification> [seconds]` runs frames until the host receives it; `frames <n>` runs n frames; `state` prints
// what the user sees. A text argument `serve:FILE` is the URL of FILE, served by the host on a loopback port.
public static class Mobile
{
    public const string SceneId = "yuki";
    public const string EffectId = Character.EffectId;
    public const string OutfitId = "witch";
    public const string OutfitBackgroundId = "beach";
    public const string ChangeClothEffectId = "change_cloth";
    public const string BlackoutEffectId = "blackout";

    // Every notification the host received, printed as it arrives.
    public static readonly List<string> Received = new List<string>();

    // Where the notifications that follow the last host call start (what `wait` looks at).
    static int since;

    // The samples of the audio Unity handed back (SendInferenceAudioBatch) since the batch marked first.
    static int audioBackSamples;

    public static int Run(string[] args)
    {
        int i = Array.IndexOf(args, "--script");
        IEnumerable<string> commands = i >= 0 && i + 1 < args.Length
            ? File.ReadAllLines(args[i + 1]).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
            : args;
        Boot();
        int exitCode = Desktop.RunCommands(commands, Do);
        Application.Quit();
        Player.Run(1);
        return exitCode != 0 ? exitCode : Player.ExitCode;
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
        RegisterBackgrounds();
        Assets.Register("unity_version", new TextAsset("6000002010")); // stamped at build time: Unity 6000.2.10
        Player.Boot(() => app = BuildStartScene(), typeof(NativeApp).Assembly);
        return app;
    }

    static void Receive(string name, object[] args)
    {
        string line = $"[Host] <- {name}({string.Join(", ", args.Select(Show))})";
        if (name == nameof(NativeApi.SendInferenceAudioBatch))
        {
            audioBackSamples = ((bool)args[2] ? 0 : audioBackSamples) + (int)args[1];
            line += $" {audioBackSamples} samples since the first";
        }
        lock (Received) Received.Add(line);
        Console.WriteLine(line);
    }

    // The start scene: the conversation controller with local generation, the SceneLoader's GameObject holding
    // NativeApp (its listener) and the SwiftUI overlay controller, and the bridges' bootstraps.
    public static NativeApp BuildStartScene()
    {
        var defaults = ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        defaults.name = "DefaultGenerationSettings";

        AnimationGenerationController local = Desktop.Root<AnimationGenerationController>("AnimationGeneration");
        AnimationConversationController animation = Desktop.Root<AnimationConversationController>("AnimationConversation");
        animation.generationSettings = defaults;
        animation.idleGenerationSettings = defaults;
        Desktop.Set(animation, "animationGenerationController", local);

        // The performance tracker, filling the inference timings the frame-time HUD shows.
        AnimationPerformanceTracker tracker = Desktop.Root<AnimationPerformanceTracker>("AnimationPerformanceTracker");
        InferenceData inference = tracker.gameObject.AddComponent<InferenceData>();
        Desktop.Set(tracker, "inferenceData", inference);
        Desktop.Set(animation, "performanceTracker", tracker);

        NativeApp app = Desktop.Root<NativeApp>("SceneLoader");
        SceneLoader sceneLoader = app.gameObject.AddComponent<SceneLoader>();
        sceneLoader.camera = Desktop.LoaderCamera(sceneLoader);
        sceneLoader.characterBuildConfigRef = Character.BuildConfigRef;
        Desktop.Set(sceneLoader, "performanceTracker", tracker);
        app.gameObject.AddComponent<NativeSwiftUIOverlayController>();
        app.sceneLoader = sceneLoader;
        app.animationConversationController = animation;

        GameObject bridges = Desktop.Root<WardrobeNativeApiBootstrap>("NativeApiBootstraps").gameObject;
        bridges.AddComponent<BackgroundsNativeApiBootstrap>();
        bridges.AddComponent<GrokNativeApiBootstrap>();
        bridges.AddComponent<AnalyticsNativeApiBootstrap>();

        // The activity reactions: the host's music (SubmitMusicAudio, SetDanceMode) makes the character dance.
        ActivityAnimationController activity = Desktop.Root<ActivityAnimationController>("Activity");
        activity.danceController = activity.gameObject.AddComponent<SpotifyDanceController>();

        // The frame-time HUD, hidden until the host shows it (SetFrameTimeCounterVisible).
        FrameTimeCounter hud = Desktop.Root<FrameTimeCounter>("FrameTimeCounter");
        foreach (string text in new[] { "fpsText", "avgText", "maxText", "inferenceText", "inbetweenInferenceText" })
        {
            var go = new GameObject(text);
            go.transform.SetParent(hud.transform, false);
            Desktop.Set(hud, text, go.AddComponent<TextMeshProUGUI>());
        }
        Desktop.Set(hud, "inferenceData", inference);

        foreach (Component c in new Component[] { tracker, local, animation, app, bridges.transform, activity })
        {
            c.gameObject.SetActive(true);
        }
        return app;
    }

    // The character scene as Character builds it, plus what the host's calls reach in it: on the character the launch
    // configurator, the wardrobe, the audio player that hands the speech back to the host, the Grok extras (buff,
    // personality environments, sticker) and the background names; the cloth change's effect, a second background, the
    // outfit backgrounds and the dynamic background; a blackout effect that hides the background and restores it.
    public static SceneData BuildCharacterScene(string id)
    {
        SceneData sceneData = Character.BuildScene(id);
        CharacterData character = sceneData.characterData;
        character.gameObject.AddComponent<BaseLaunchConfigurator>();
        character.gameObject.AddComponent<NativeCharacterAudioPlayer>();
        character.gameObject.AddComponent<BuffController>().animator = character.animationData.animator;
        PersonalityEnvironmentSwitcher personalities = character.gameObject.AddComponent<PersonalityEnvironmentSwitcher>();
        foreach (string name in new[] { "Calm", "Wild" })
        {
            var environment = new GameObject(name);
            environment.transform.SetParent(sceneData.transform, false);
            personalities.environments.Add(environment);
        }
        CharacterStickerGame stickerGame = character.gameObject.AddComponent<CharacterStickerGame>();
        stickerGame.characterData = character;
        stickerGame.animation = character.animationData.idleBakedAnimation; // the sticker gesture: a blank clip
        stickerGame.sticker = new GameObject("Sticker").AddComponent<Sticker>();
        stickerGame.sticker.transform.SetParent(character.transform, false);
        stickerGame.sticker.text = stickerGame.sticker.gameObject.AddComponent<TextMeshProUGUI>();
        stickerGame.sticker.gameObject.SetActive(false); // shown when a sticker appears

        // The cloth change's effect: its timeline puts the chosen cloth on (a "changeCloth" event) as it plays.
        var changeCloth = ScriptableObject.CreateInstance<TimelineAsset>();
        Desktop.Set(changeCloth.CreateTrack<MarkerTrack>("Events").CreateMarker<AnimationEventMarker>(0.5), "eventName", "changeCloth");
        Character.NewEffect(sceneData, ChangeClothEffectId, changeCloth);
        sceneData.effectsData.changeClothEffectId = ChangeClothEffectId;

        // A blackout: its timeline hides the background at 0.5 s and restores it at 1.5 s.
        var blackout = ScriptableObject.CreateInstance<TimelineAsset>();
        MarkerTrack switches = blackout.CreateTrack<MarkerTrack>("Background");
        Desktop.Set(switches.CreateMarker<BackgroundSwitchMarker>(0.5), "switchType", BackgroundSwitchMarker.SwitchType.Hide);
        Desktop.Set(switches.CreateMarker<BackgroundSwitchMarker>(1.5), "switchType", BackgroundSwitchMarker.SwitchType.Restore);
        Character.NewEffect(sceneData, BlackoutEffectId, blackout);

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
        backgrounds.backgroundCollection = ScriptableObject.CreateInstance<BackgroundCollection>();
        backgrounds.backgroundCollection.backgrounds.Add(new AssetReferenceGameObject(OutfitBackgroundId));
        backgrounds.backgroundCollection.backgroundIds.Add(OutfitBackgroundId);
        backgrounds.dynamicBackgroundPrefab = dynamicBackground;
        character.gameObject.AddComponent<SceneBackgroundsData>().backgrounds = backgrounds.backgrounds; // GetBackgroundNames reads them here

        return sceneData;
    }

    static DynamicCharacterBackground dynamicBackground;

    // The outfit background the wardrobe loads by address (a static background of its own), and the dynamic background
    // prefab that shows the host's images on a quad.
    static void RegisterBackgrounds()
    {
        GameObject outfitBackground = Player.NewAsset("Beach");
        StaticCharacterBackground beach = outfitBackground.AddComponent<StaticCharacterBackground>();
        beach.volumetrics = new VLB.VolumetricLightBeamSD[0];
        beach.particles = new ParticleSystemRenderer[0];
        beach.volumes = new Volume[0];
        OutfitBackground outfit = outfitBackground.AddComponent<OutfitBackground>();
        outfit.id = OutfitBackgroundId;
        outfit.background = beach;
        Assets.Register(OutfitBackgroundId, outfitBackground);

        GameObject dynamic = Player.NewAsset("DynamicBackground");
        MeshRenderer quad = dynamic.AddComponent<MeshRenderer>();
        quad.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        dynamicBackground = dynamic.AddComponent<DynamicCharacterBackground>();
        Desktop.Set(dynamicBackground, "meshRenderers", new[] { quad });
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
            case "generate":
                Generate(words[1]);
                break;
            case "music":
                (float[] music, int musicRate) = Desktop.ReadWav(words[1]);
                Stream(music, musicRate, true, (chunk, length) => Call("SubmitMusicAudio", chunk, length, musicRate));
                break;
            case "GetBackgroundNames":
                Console.WriteLine($"[Host] GetBackgroundNames -> {string.Join(", ", BackgroundNames())}");
                break;
            case "state":
                Console.WriteLine(State());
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
        (float[] samples, int sampleRate) = Desktop.ReadWav(wavPath);
        Console.WriteLine($"[Host] {wavPath}: {samples.Length} samples at {sampleRate} Hz");
        Speak(speechId, samples, sampleRate);
    }

    public static void Speak(string speechId, float[] samples, int sampleRate)
    {
        samples = To24kHz(samples, sampleRate);
        Stream(samples, CharacterData.EXPECTED_AUDIO_SAMPLE_RATE, false, (chunk, length) => Call("AppendInferenceSpeech", speechId, chunk, length));
        Call("CompleteInferenceSpeech", speechId);
    }

    // The audio at the rate AppendInferenceSpeech and AppendAudio take (24 kHz, as the native host sends it), resampled linearly.
    static float[] To24kHz(float[] samples, int sampleRate)
    {
        int rate = CharacterData.EXPECTED_AUDIO_SAMPLE_RATE;
        var resampled = new float[(int)((long)samples.Length * rate / sampleRate)];
        SimpleAudioResampler.ResampleLinear(samples, sampleRate, resampled, rate);
        return resampled;
    }

    // Hands the samples on in 100 ms chunks, one a frame (or, in real time, as a live stream arrives).
    static void Stream(float[] samples, int sampleRate, bool realTime, Action<IntPtr, int> send)
    {
        int chunk = sampleRate / 10;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        GCHandle audio = GCHandle.Alloc(samples, GCHandleType.Pinned);
        try
        {
            for (int start = 0; start < samples.Length; start += chunk)
            {
                send(audio.AddrOfPinnedObject() + start * sizeof(float), Math.Min(chunk, samples.Length - start));
                double sent = (double)(start + chunk) / sampleRate;
                Player.Run(() => !realTime || clock.Elapsed.TotalSeconds >= sent);
            }
        }
        finally
        {
            audio.Free();
        }
    }

    // Host-side generation (J36): the host reads the start frames, generates (here: holds the last start frame with a
    // neutral face for the frames the audio covers), plays the first half with its audio and appends the rest.
    public static void Generate(string wavPath)
    {
        (float[] samples, int sampleRate) = Desktop.ReadWav(wavPath);
        (samples, sampleRate) = (To24kHz(samples, sampleRate), CharacterData.EXPECTED_AUDIO_SAMPLE_RATE);
        int frames = samples.Length * CharacterAnimationData.FPS / sampleRate, half = frames / 2, halfSamples = samples.Length / 2;
        int keyframe = AnimationGeneratorDataConverter.GetAIKeyframeLength();
        var start = new float[5 * keyframe];
        Marshal.Copy((IntPtr)Call("GetThreeFrames", 0f), start, 0, start.Length);
        float[] generated = Enumerable.Range(0, frames).SelectMany(_ => start.Skip(4 * keyframe)).ToArray();
        AnimationGeneratorDataConverter.ConvertGeneratedAnimation(generated, generated.Length, out float[] positions, out float[] rotations, out _);
        var faces = new float[frames * CharacterAnimationData.BLEND_SHAPES_COUNT];
        Console.WriteLine($"[Host] generated {frames} frames for {samples.Length} samples at {sampleRate} Hz");
        GCHandle[] pinned = new object[] { samples, positions, rotations, faces }.Select(a => GCHandle.Alloc(a, GCHandleType.Pinned)).ToArray();
        IntPtr At(int i, int offset) => pinned[i].AddrOfPinnedObject() + offset * sizeof(float);
        try
        {
            Call("PlayCharacterSpeech", At(0, 0), halfSamples, sampleRate, At(1, 0), At(2, 0), half, At(3, 0), half, IntPtr.Zero, IntPtr.Zero, 0);
            Player.Run(1);
            Call("AppendAnimationData", At(1, half * CharacterAnimationData.POSITIONS_FRAME_LENGTH),
                At(2, half * rotations.Length / frames), frames - half);
            Call("AppendBlendShapesData", At(3, half * CharacterAnimationData.BLEND_SHAPES_COUNT), frames - half);
            Call("AppendAudio", At(0, halfSamples), samples.Length - halfSamples);
        }
        finally
        {
            Array.ForEach(pinned, h => h.Free());
        }
    }

    // The background names Unity gives the host (a count it writes, then that many C strings).
    public static unsafe string[] BackgroundNames()
    {
        int count = 0;
        var names = (IntPtr*)(IntPtr)Call("GetBackgroundNames", (IntPtr)(&count));
        return Enumerable.Range(0, count).Select(i => Marshal.PtrToStringAnsi(names[i])).ToArray();
    }

    // What the user sees of the mobile scene (J34, J42, J45-J47, J67).
    public static string State()
    {
        SceneData scene = SceneLoop.INSTANCE?.sceneData;
        if (scene == null) return "[Player] no character scene";
        CharacterData character = scene.characterData;
        ActiveCameraController cameras = scene.animateAppConfigurator.mobileRoot.GetComponent<ActiveCameraController>();
        FrameTimeCounter hud = UnityEngine.Object.FindAnyObjectByType<FrameTimeCounter>(FindObjectsInactive.Include);
        Sticker sticker = character.GetComponent<CharacterStickerGame>().sticker;
        var background = scene.sceneBackgroundsData.activeBackground.component;
        var live = (CinemachineVirtualCameraBase[])typeof(ActiveCameraController).GetField("cameras",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(cameras);
        return $"[Player] camera {cameras.currentCameraIndex} framing from {Show(live[cameras.currentCameraIndex].State.GetFinalPosition())}, " +
               $"distance {scene.GetComponent<CameraDistanceController>().targetWeight:0.##}; render scale {UniversalRenderPipeline.asset.renderScale:0.##}, " +
               $"anti-aliasing {scene.mainCamera.GetComponent<UniversalAdditionalCameraData>().antialiasing}, " +
               $"{Application.targetFrameRate} fps; frame-time HUD {(hud.gameObject.activeSelf ? $"shown ({Hud(hud)})" : "hidden")}; " +
               $"background {background?.name}{(background is DynamicCharacterBackground d && d.IsLoaded() ? " (loaded)" : "")}; " +
               $"RBF {(character.animationData.applyRBF ? "on" : "off")}; buff {character.animationData.animator.GetInteger("State")}; personality " +
               $"{character.GetComponent<PersonalityEnvironmentSwitcher>().environments.FirstOrDefault(e => e.activeSelf)?.name}; sticker " +
               $"{(sticker.gameObject.activeSelf ? $"\"{sticker.text.text}\" shown" : "hidden")}; dance " +
               $"{(UnityEngine.Object.FindAnyObjectByType<SpotifyDanceController>().danceEnabled ? "on" : "off")}" +
               $"{(character.danceAnimations != null ? $", music playing {character.danceAnimations.musicPlaying}, dancing {character.danceAnimations.wasDancing}" : "")}" +
               HairColor(character.characterOutfitData.dressedHair);
    }

    // The colour the hair's renderer is drawn with (its property block's _BaseColor over the material, J45).
    static string HairColor(DressedOutfit hair)
    {
        if (hair?.outfitColorController == null) return "";
        Renderer renderer = hair.outfitColorController.renderers[0];
        if (!renderer.HasPropertyBlock()) return $"; hair {hair.outfit.id} colour the material's own";
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        Color c = block.GetColor(Shader.PropertyToID("_BaseColor"));
        return $"; hair {hair.outfit.id} colour ({c.r:0.##}, {c.g:0.##}, {c.b:0.##})";
    }

    // The HUD's texts: fps, inference and in-between times.
    static string Hud(FrameTimeCounter hud)
    {
        Dictionary<string, string> texts = hud.GetComponentsInChildren<TMP_Text>().ToDictionary(t => t.name, t => t.text);
        return $"{texts["fpsText"]}, inference {texts["inferenceText"]}, in-between {texts["inbetweenInferenceText"]}";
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
                    s = s.StartsWith("@") ? File.ReadAllText(s.Substring(1)) : s.StartsWith("serve:") ? Serve(s.Substring(6)) : s;
                    IntPtr text = Marshal.StringToCoTaskMemUTF8(s);
                    strings.Add(text);
                    values[i] = text;
                }
                else if (arg is string v)
                {
                    values[i] = type == typeof(bool) && int.TryParse(v, out int flag) ? flag != 0 : Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
                }
                else
                {
                    values[i] = arg ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
                }
            }
            return callback.DynamicInvoke(values);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            Console.WriteLine($"[Host] {name} threw {e.InnerException.GetType().Name}: {e.InnerException.Message}");
            return null;
        }
        finally
        {
            strings.ForEach(Marshal.FreeCoTaskMem);
        }
    }

    // Serves the file on a loopback port, as the host's CDN would; returns its URL.
    static string Serve(string path)
    {
        byte[] body = File.ReadAllBytes(path);
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (true)
            {
                using System.Net.Sockets.TcpClient client = await listener.AcceptTcpClientAsync();
                System.Net.Sockets.NetworkStream stream = client.GetStream();
                await stream.ReadAsync(new byte[8192]);
                await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        });
        return $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/{Path.GetFileName(path)}";
    }

    static string Show(object value) => value switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        HostNativeAPI.SharedVector3 v => $"({v.x:0.###}, {v.y:0.###}, {v.z:0.###})",
        Vector3 p => $"({p.x:0.##;-0.##;0}, {p.y:0.##;-0.##;0}, {p.z:0.##;-0.##;0})",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}
