using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandInServers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

// The desktop start (the player's own scene building) against the server stand-ins on free loopback ports: records
// the console (the stand-ins' own lines, "[pipecat] << …"), runs a test, then quits the app and stops the servers. The
// host's part (Desktop.Do) plays the pages and keeps what it sees (Desktop.Seen: Unity's log, the console, what the
// pages are sent).
public abstract class DesktopApp
{
    readonly StringWriter servers = new StringWriter();

    // Boots with `boot` (default: Desktop.Boot) to the idle character and runs `test`.
    protected void WithApp(Action<WindowsAppLoop> test, BackendOptions backend = null, bool reset = true, Func<WindowsAppLoop> boot = null)
    {
        if (reset) Player.Reset();
        RunningServer[] running = Desktop.StartServers(backend);
        TextWriter console = Console.Out;
        Console.SetOut(new Desktop.Tee(servers));
        try
        {
            WindowsAppLoop appLoop = (boot ?? Desktop.Boot)();
            Assert.True(RunUntil(() => SceneLoop.INSTANCE != null && SceneLoop.INSTANCE.sceneData.inited));
            test(appLoop);
        }
        finally
        {
            Console.SetOut(console);
            Application.Quit();
            Player.Run(1);
            Desktop.StopServers(running);
        }
    }

    // Boots the desktop start; `author` places its parts on the character scene as it loads (before its Start).
    protected void WithScene(Action<SceneData> author, Action<SceneData> test)
    {
        UnityAction<UnityEngine.SceneManagement.Scene, LoadSceneMode> place = (scene, _) =>
        {
            SceneData data = scene.GetRootGameObjects().Select(go => go.GetComponent<SceneData>()).FirstOrDefault(d => d != null);
            if (data != null) author(data);
        };
        try
        {
            WithApp(_ => test(SceneLoop.INSTANCE.sceneData), boot: () =>
            {
                SceneManager.sceneLoaded += place;
                return Desktop.Boot();
            });
        }
        finally
        {
            SceneManager.sceneLoaded -= place;
        }
    }

    // Real-time frames until `done` (false when `seconds` pass first).
    protected static bool RunUntil(Func<bool> done, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            System.Threading.Thread.Sleep(10);
            Player.Frame();
        }
        return true;
    }

    protected string[] Lines()
    {
        lock (Desktop.Seen) return Desktop.Seen.ToArray();
    }

    protected string Servers() => servers.ToString();

    // The login page's "continue as guest" for a returning user (onboarding done before): HandleLoginSuccess.
    protected static void SignInAsGuest(WindowsAppLoop appLoop)
    {
        LoginService.MarkOnboardingComplete();
        Desktop.Do("onboarding-login send-to-unity 0x8f");
        Assert.True(RunUntil(() => !string.IsNullOrEmpty(appLoop.appData.authToken)));
    }

    // The context menu's Settings item: the settings page opens.
    protected static void OpenSettings() => Desktop.Do("context-menu send-to-unity 0x86");
}
