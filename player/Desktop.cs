using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandInServers;
using TalkingHead.Plugin;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using UnityEngine.UI;

// The desktop app's start (JOBS.md J2): the start scene's GameObjects with WindowsAppLoop under the SceneLoader, the
// character scene by address, frames until the app quits (or --frames N). With --servers the server stand-ins run
// in-process on free loopback ports. The host plays the web UI's pages (the WebViewHost stand-in hands it what Unity
// posts to them, printed as `[page <name>] <- <json>`) and the user, with the commands of a script (--script FILE) or
// given as arguments, one a line (see Do); then the app quits. Links the app opens are printed as `[Browser] <- <url>`.
public static class Desktop
{
    public const string StartSceneId = "yuki";

    // The generation server setting (ServerAnimationGenerationSettings): --generation-url= or ANIMATE_GENERATION_URL.
    public static string GenerationUrl = BuildConfig.Setting("generation-url", "ws://127.0.0.1:5102");

    // Its JWT (--generation-jwt= or ANIMATE_GENERATION_JWT): when set, the animation is generated on the server.
    public static string GenerationJwt = BuildConfig.Setting("generation-jwt", "");

    // The second character of the catalog, registered beside the start one.
    public const string SecondSceneId = "kai";

    public static int Run(string[] args)
    {
        int frames = Program.IntOption(args, "--frames", int.MaxValue);
        int script = Array.IndexOf(args, "--script") + 1;
        if (script > 0 && !File.Exists(args[script]))
        {
            Console.Error.WriteLine($"[Host] script not found: {args[script]}");
            return 1;
        }
        string[] commands = script > 0
            ? File.ReadAllLines(args[script]).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")).ToArray()
            : args.Where((a, i) => !a.StartsWith("--") && (i == 0 || args[i - 1] != "--frames")).ToArray();
        RunningServer[] servers = Array.IndexOf(args, "--servers") >= 0 ? StartServers() : Array.Empty<RunningServer>();
        Console.SetOut(new Tee(Console.Out));
        Console.SetError(new Tee(Console.Error));
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Application.Quit();
        };
        Boot();
        int exitCode = RunCommands(commands, Do);
        if (commands.Length == 0) Until(() => Time.frameCount >= frames, float.MaxValue);
        Application.Quit();
        Player.Run(1);
        StopServers(servers);
        return exitCode != 0 ? exitCode : Player.ExitCode;
    }

    // Runs the host's commands in order; a file it can't read (missing, or a WAV the reader refuses) ends them with its
    // message: exit code 1, else 0.
    public static int RunCommands(IEnumerable<string> commands, Action<string> run)
    {
        try
        {
            foreach (string command in commands)
            {
                run(command);
            }
            return 0;
        }
        catch (IOException e)
        {
            Console.Error.WriteLine("[Host] " + e.Message);
            return 1;
        }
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

    // Every line the host has seen: Unity's log and the console's lines through a Tee (Run's, the tests'), which hold
    // what the pages are sent and the server stand-ins' lines.
    public static readonly List<string> Seen = new List<string>();

    // Where the lines that follow the last command start (what `wait` looks at).
    static int since;
    static int invokeId;
    static int urlsShown;

    // The WebViewHost stand-in's host side: it hears what Unity posts to a page and posts as a page would.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate void PageListener(string page, string json);
    static readonly PageListener pageListener = (page, json) => Console.WriteLine($"[page {page}] <- {json}");
    [DllImport("WebViewHost")] static extern void WVH_SetPageListener(PageListener listener);
    [DllImport("WebViewHost", CharSet = CharSet.Unicode)] static extern int WVH_PostAsPage(string page, string json);

    // One host command:
    //   <page> send-to-unity <type> [json]   the page sends Unity a message: its type (0x8f or 143), then its payload
    //   <page> <channel> <arg> [json]        the page posts on another channel (display-thumbs-subscribe true, …)
    //   <page> invoke <method> [json]        the page invokes a method; frames until the reply (printed as the page gets it)
    //   say <file.wav>                       the stand-in microphone hears the WAV; frames until it has
    //   wait <text> [seconds]                frames until a line seen since the last command contains the text (30 s)
    //   frames <n>                           n frames
    //   key <name> down|up, mouse <x> <y> [down|up]   the user's keyboard and mouse (InputHost)
    //   key, mouse, tray, foreground, window the user at the Windows desktop (WindowsHost)
    public static void Do(string command)
    {
        string[] words = command.Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Console.WriteLine("[Host] " + command);
        if (words[0] != "wait") lock (Seen) since = Seen.Count;
        switch (words[0])
        {
            case "frames":
                int end = Time.frameCount + int.Parse(words[1]);
                Until(() => Time.frameCount >= end, float.MaxValue);
                break;
            case "wait":
                Wait(command.Substring(4).Trim());
                break;
            case "say":
                (float[] samples, int rate) = ReadWav(command.Substring(3).Trim());
                MicrophoneInput.Say(samples, rate);
                Until(() => !MicrophoneInput.Speaking, samples.Length / (float)rate + 5);
                break;
            default:
                if (InputHost.Do(words) | WindowsHost.Do(words) || DeviceHost.Do(words)) break; // key and mouse: Unity's Input and Windows' both
                if (words.Length < 3)
                {
                    Console.WriteLine($"[Host] unknown command: {command}");
                    break;
                }
                Post(words[0], words[1], words[2], words.Length > 3 ? JToken.Parse(words[3]) : null);
                break;
        }
    }

    // A WAV's samples and rate; a WAV the reader refuses (its plain Exception: not mono, …) is reported as a missing
    // one: an IOException.
    public static (float[] samples, int rate) ReadWav(string path)
    {
        try
        {
            return WavFileReader.Read(path);
        }
        catch (Exception e) when (e.GetType() == typeof(Exception))
        {
            throw new IOException($"{path}: {e.Message}", e);
        }
    }

    // Posts {channel, args} as `page` would; an invoke is given the next id and waited for its reply.
    public static void Post(string page, string channel, string first, JToken payload = null)
    {
        var args = new JArray();
        if (channel == "invoke") args.Add(++invokeId);
        args.Add(first.StartsWith("0x") ? Convert.ToInt32(first, 16) : int.TryParse(first, out int type) ? type : first);
        if (payload != null) args.Add(payload);
        string json = new JObject { ["channel"] = channel, ["args"] = args }.ToString(Formatting.None);
        if (WVH_PostAsPage(page, json) == 0)
        {
            Console.WriteLine($"[Host] no webview shows the page {page}");
            return;
        }
        if (channel == "invoke") Wait($"\"channel\":\"invoke-result\",\"args\":[{invokeId},", 10);
        else Until(() => true, 0); // the next frame handles it
    }

    // `text [seconds]`: frames until a line since the last command contains the text, or the time is up.
    static void Wait(string text, float seconds = 30f)
    {
        int space = text.LastIndexOf(' ');
        if (space > 0 && float.TryParse(text.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float s))
        {
            (text, seconds) = (text.Substring(0, space), s);
        }
        Func<bool> seen = () => { lock (Seen) return Seen.Skip(since).Any(l => l.Contains(text) && !l.StartsWith("[Host]")); };
        if (!Until(seen, seconds)) Console.WriteLine($"[Host] no \"{text}\" within {seconds} s");
    }

    // Runs frames (at least one) until `done` or the time is up; prints the status each 30 frames and the links opened.
    static bool Until(Func<bool> done, float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool first = true;
        Player.Run(() =>
        {
            for (; urlsShown < Player.OpenedURLs.Count; urlsShown++) Console.WriteLine("[Browser] <- " + Player.OpenedURLs[urlsShown]);
            if (!first && Time.frameCount % 30 == 0) Console.WriteLine(Status());
            bool stop = !first && (done() || clock.Elapsed.TotalSeconds > seconds);
            first = false;
            return stop;
        });
        return done();
    }

    // The host's part before the start: the web UI's page folder where the app looks for it (WebUI beside the data
    // folder), and listening to Unity's log and to what the pages are sent.
    public static void Host()
    {
        string webUI = Path.Combine(Path.GetDirectoryName(Application.dataPath), "WebUI");
        Directory.CreateDirectory(webUI);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "WebUI")))
        {
            File.Copy(file, Path.Combine(webUI, Path.GetFileName(file)), true);
        }
        lock (Seen) Seen.Clear();
        (since, urlsShown) = (0, Player.OpenedURLs.Count);
        Application.logMessageReceivedThreaded -= Log;
        Application.logMessageReceivedThreaded += Log;
        WVH_SetPageListener(pageListener);
    }

    static void Log(string condition, string stackTrace, LogType type)
    {
        lock (Seen) Seen.Add(condition);
    }

    // A console stream that also keeps each line written (in Seen).
    public sealed class Tee : TextWriter
    {
        readonly TextWriter console;

        public Tee(TextWriter console) => this.console = console;

        public override Encoding Encoding => console.Encoding;

        public override void Write(char value) => console.Write(value);

        public override void WriteLine(string value)
        {
            console.WriteLine(value);
            lock (Seen) Seen.Add(value);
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
        Host();
        WindowsAppLoop appLoop = null;
        Player.Windows = true; // a Windows build: the player's main window, RuntimePlatform.WindowsPlayer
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

        foreach (Component c in new Component[] { appData, tracker, local, animation, pipecat, screenCapture, compactUI, ui, yuki, activity, sceneLoader })
        {
            c.gameObject.SetActive(true);
        }
        return appLoop;
    }

    // The start scene's camera (shown until a character scene is up), under the SceneLoader.
    public static Camera LoaderCamera(SceneLoader sceneLoader)
    {
        var go = new GameObject("Loader Camera");
        go.transform.SetParent(sceneLoader.transform, false);
        go.AddComponent<UniversalAdditionalCameraData>();
        return go.AddComponent<Camera>();
    }

    // A scene root, built inactive (its fields are set before it wakes).
    public static T Root<T>(string name) where T : Component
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
}
