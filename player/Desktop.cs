using System;
using System.Threading.Tasks;
using Plugins.Graphics.Controllers;
using StandInServers;
using TalkingHead.Plugin;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using UnityEngine.UI;

// The desktop app's start (JOBS.md J2): the start scene's GameObjects with WindowsAppLoop under the SceneLoader, the
// character scene by address, frames until the app quits (or --frames N). With --servers the server stand-ins run
// in-process on free loopback ports; --guest signs in as a guest (web UI "login guest"); --ptt-wav F says F in one
// push-to-talk turn (web UI "PTT start/stop", the stand-in microphone recording F's samples).
public static class Desktop
{
    public const string StartSceneId = "yuki";

    // The generation server setting (ServerAnimationGenerationSettings): --generation-url= or ANIMATE_GENERATION_URL.
    public static string GenerationUrl = Setting("generation-url", "ws://127.0.0.1:5102");

    // Its JWT (--generation-jwt= or ANIMATE_GENERATION_JWT): when set, the animation is generated on the server.
    public static string GenerationJwt = Setting("generation-jwt", "");

    // The second character of the catalog, registered beside the start one.
    public const string SecondSceneId = "kai";

    public static int Run(string[] args)
    {
        int frames = Program.IntOption(args, "--frames", int.MaxValue);
        RunningServer[] servers = Array.IndexOf(args, "--servers") >= 0 ? StartServers() : Array.Empty<RunningServer>();
        int wav = Array.IndexOf(args, "--ptt-wav") + 1;
        var turn = new Turn(Array.IndexOf(args, "--guest") >= 0 || wav > 0, wav > 0 && wav < args.Length ? args[wav] : null);
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Application.Quit();
        };
        WindowsAppLoop appLoop = Boot();
        for (int frame = 1; frame <= frames && Player.Run(1) == 1; frame++)
        {
            turn.Step(appLoop);
            if (frame % 30 == 0)
            {
                Console.WriteLine(Status());
            }
        }
        StopServers(servers);
        return Player.ExitCode;
    }

    // The backend, Pipecat, generation and Sentry stand-ins on 127.0.0.1 (free ports); the app's server settings point at
    // them (the generation server takes only the JWT setting's token, when one is set).
    public static RunningServer[] StartServers(BackendOptions backend = null) => Task.Run(async () =>
    {
        RunningServer pipecat = await PipecatServer.Start(0);
        backend ??= new BackendOptions();
        backend.PipecatUrl = PipecatServer.LastUrl;
        RunningServer api = await BackendServer.Start(0, backend);
        RunningServer generation = await GenerationServer.Start(0, new GenerationOptions { Jwt = GenerationJwt == "" ? null : GenerationJwt });
        RunningServer sentry = await SentryServer.Start(0);
        BuildConfig.ApiUrl = api.Url;
        GenerationUrl = "ws://127.0.0.1:" + generation.Port;
        PerformanceTracerProvider.SentryDsn = $"http://key@127.0.0.1:{sentry.Port}/1";
        return new[] { pipecat, api, generation, sentry };
    }).Result;

    // Stops the stand-ins, off the player's main-thread context (whose queue no frame pumps any more).
    public static void StopServers(RunningServer[] servers) =>
        Task.Run(async () => { foreach (RunningServer server in servers) await server.DisposeAsync(); }).Wait();

    // The user's part, step by step each frame: sign in as a guest once the character is up (onboarding done before),
    // then, connected, hold push-to-talk while the WAV is said into the microphone, and release.
    public sealed class Turn
    {
        readonly bool guest;
        readonly string wav;
        int step;

        public Turn(bool guest, string wav) => (this.guest, this.wav) = (guest, wav);

        public void Step(WindowsAppLoop appLoop)
        {
            ElectronProcessManager ui = appLoop.windowsUIController.ElectronUI;
            if (step == 0 && guest && SceneLoop.INSTANCE != null && SceneLoop.INSTANCE.sceneData.inited)
            {
                step++;
                LoginService.MarkOnboardingComplete();
                ui.onLoginGuest();
            }
            else if (step == 1 && wav != null && appLoop.pipecatController.IsSessionReady)
            {
                step++;
                ui.onPTTStart();
            }
            else if (step == 2 && appLoop.appData.micData.micState == MicData.MicState.USER_SPEAKING)
            {
                step++;
                (float[] samples, int rate) = WavFileReader.Read(wav);
                MicrophoneInput.Say(samples, rate);
            }
            else if (step == 3 && !MicrophoneInput.Speaking)
            {
                step++;
                ui.onPTTStop();
            }
        }
    }

    // What the player sees of the character scene: SceneLoop inited, and the character's animation frame advancing.
    public static string Status()
    {
        SceneLoop loop = SceneLoop.INSTANCE;
        if (loop == null)
        {
            return $"[Player] frame {Time.frameCount}: no character scene";
        }
        CharacterData character = loop.sceneData.characterData;
        return $"[Player] frame {Time.frameCount}: SceneLoop inited={loop.sceneData.inited}, character frame " +
               $"{AICharacterController.GetLastReadFrameNumber(character)} ({character.animationData.bodyBufferState}), " +
               $"hips {character.animationData.bonesMapping.targetBones[0].position}";
    }

    // Registers the character scenes and plays the start scene; returns its WindowsAppLoop.
    public static WindowsAppLoop Boot()
    {
        WindowsAppLoop appLoop = null;
        ProjectGraphics.UsePipeline();
        Character.Register(StartSceneId, SecondSceneId);
        Player.Boot(() => appLoop = BuildStartScene(), typeof(WindowsAppLoop).Assembly);
        return appLoop;
    }

    // The start scene: each root built inactive with its fields set, then woken in scene order.
    public static WindowsAppLoop BuildStartScene()
    {
        var defaults = ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        defaults.name = "DefaultGenerationSettings";

        AppData appData = Root<AppData>("AppData");
        appData.startSceneId = StartSceneId;
        appData.defaultAnimationGenerationSettings = defaults;

        AnimationPerformanceTracker tracker = Root<AnimationPerformanceTracker>("AnimationPerformanceTracker");

        AnimationGenerationController local = Root<AnimationGenerationController>("AnimationGeneration");
        ServerAnimationGenerationController server = local.gameObject.AddComponent<ServerAnimationGenerationController>();
        server.serverGenerationSettings = local.gameObject.AddComponent<ServerAnimationGenerationSettings>();
        server.serverGenerationSettings.serverBaseUrl_onnx_3_0 = GenerationUrl;
        server.serverGenerationSettings.serverJwt = GenerationJwt;
        WindowsExecutionProviderRouter router = local.gameObject.AddComponent<WindowsExecutionProviderRouter>();
        if (GenerationJwt != "") Set(router, "playerProvider", WindowsExecutionProviderRouter.Provider.Server);

        AnimationConversationController animation = Root<AnimationConversationController>("AnimationConversation");
        animation.generationSettings = defaults;
        animation.idleGenerationSettings = defaults;
        Set(animation, "animationGenerationController", local);
        Set(animation, "serverAnimationGenerationController", server);
        Set(animation, "executionProviderRouter", router);
        Set(animation, "performanceTracker", tracker);

        PipecatConversationController pipecat = Root<PipecatConversationController>("PipecatConversation");
        pipecat.characterId = StartSceneId;
        pipecat.performanceTracker = tracker;

        ScreenCaptureManager screenCapture = Root<ScreenCaptureManager>("ScreenCaptureManager");

        // The compact widget's canvas and its four resize corners.
        CompactUIController compactUI = Root<CompactUIController>("CompactUI");
        compactUI.gameObject.AddComponent<RectTransform>();
        compactUI.gameObject.AddComponent<Canvas>();
        compactUI.gameObject.AddComponent<CanvasScaler>();
        compactUI.gameObject.AddComponent<CanvasGroup>();
        var corners = new GameObject("ResizeCorners", typeof(RectTransform), typeof(CanvasGroup));
        corners.transform.SetParent(compactUI.transform, false);
        compactUI.resizeCornersOverlay = corners.AddComponent<CornerResizeOverlay>();
        compactUI.resizeCornersOverlay.corners = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            var corner = new GameObject("Corner" + i, typeof(RectTransform));
            corner.transform.SetParent(corners.transform, false);
            compactUI.resizeCornersOverlay.corners[i] = corner.AddComponent<Image>();
        }

        WindowsUIController ui = Root<WindowsUIController>("WindowsUIController");
        ui.appData = appData;
        ui.pipecatController = pipecat;
        Set(ui, "compactUI", compactUI);
        Set(ui, "uiImages", ScriptableObject.CreateInstance<UIImages>());
        Set(ui, "uiColors", ScriptableObject.CreateInstance<UIColors>());
        Set(ui, "screenCaptureManager", screenCapture);

        // The onboarding clips: blank placeholders (1.5 s and 1 s of silence at 24 kHz).
        OnboardingYukiAudioPlayer yuki = Root<OnboardingYukiAudioPlayer>("OnboardingYukiAudioPlayer");
        Set(yuki, "animationConversationController", animation);
        Set(yuki, "helloClip", AudioClip.Create("yuki_hello", 36000, 1, 24000, false));
        Set(yuki, "niceToHearYouClip", AudioClip.Create("yuki_nice_to_hear_you", 24000, 1, 24000, false));

        ActivityAnimationController activity = Root<ActivityAnimationController>("ActivityAnimation");
        activity.danceController = activity.gameObject.AddComponent<SpotifyDanceController>();

        GraphicsQualityController quality = ProjectGraphics.NewQualityController();

        // WindowsAppLoop wakes first (J2: its Awake, then SceneLoader's); SceneLoader finds it as a listener.
        WindowsAppLoop appLoop = Root<WindowsAppLoop>("SceneLoader");
        SceneLoader sceneLoader = appLoop.gameObject.AddComponent<SceneLoader>();
        sceneLoader.camera = LoaderCamera(sceneLoader);
        sceneLoader.characterBuildConfigRef = Character.BuildConfigRef;
        Set(sceneLoader, "performanceTracker", tracker);
        appLoop.sceneLoader = sceneLoader;
        appLoop.animationConversationController = animation;
        appLoop.pipecatController = pipecat;
        appLoop.screenCaptureManager = screenCapture;
        appLoop.appData = appData;
        appLoop.windowsUIController = ui;

        foreach (Component c in new Component[] { appData, tracker, local, animation, pipecat, screenCapture, compactUI, ui, yuki, activity, quality, sceneLoader })
        {
            c.gameObject.SetActive(true);
        }
        return appLoop;
    }

    // The start scene's camera (the main camera until a character scene is up), under the SceneLoader.
    public static Camera LoaderCamera(SceneLoader sceneLoader)
    {
        var go = new GameObject("Loader Camera") { tag = "MainCamera" };
        go.transform.SetParent(sceneLoader.transform, false);
        go.AddComponent<UniversalAdditionalCameraData>();
        return go.AddComponent<Camera>();
    }

    static T Root<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    // Sets a [SerializeField] private field as the scene file would.
    public static void Set(object target, string field, object value)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (f != null)
            {
                f.SetValue(target, value);
                return;
            }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    static string Setting(string name, string fallback)
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg.StartsWith("--" + name + "=", StringComparison.Ordinal)) return arg.Substring(name.Length + 3);
        }
        string value = Environment.GetEnvironmentVariable("ANIMATE_" + name.Replace('-', '_').ToUpperInvariant());
        return string.IsNullOrEmpty(value) ? fallback : value;
    }
}
