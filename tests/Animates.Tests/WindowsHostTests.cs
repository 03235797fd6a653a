using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// J5, J12, J17, J18, J19: the desktop start as a Windows player, given the user's input at the Windows desktop (keys, mouse,
// tray: WindowsHost through Desktop.Do), asserting on the player's main window and on what the pages and Pipecat get.
public class WindowsHostTests : DesktopApp
{
    [Fact]
    public void J17_J18_J19_AViewModeMovesTheMainWindow_ADragMovesIt_TheTrayIconOpensTheContextMenu()
    {
        WithApp(appLoop =>
        {
            Assert.Equal(RuntimePlatform.WindowsPlayer, Application.platform);
            SignInAsGuest(appLoop);
            Desktop.Do("frames 30");
            Assert.Equal(new RectInt(0, 0, 600, 800), MainWindow());
            Desktop.Do("input send-to-unity 0x98 {\"mode\":\"background\"}");
            Desktop.Do("wait Entered CompactWithBackground 10");
            Assert.Equal(new RectInt(100, 0, 400, 800), MainWindow());

            foreach (string command in new[] { "mouse 300 400 down", "frames 3", "mouse 310 400", "frames 2", "mouse 610 500", "frames 5", "mouse 610 500 up" }) Desktop.Do(command);
            Assert.Equal(new RectInt(400, 100, 400, 800), MainWindow()); // moved as the cursor did once the drag began

            Desktop.Do("tray rclick");
            Desktop.Do("wait context-menu-show 5");
            Assert.Contains(Lines(), l => l.StartsWith("[page context-menu] <- {\"channel\":\"context-menu-show\""));
        });
    }

    [Fact]
    public void J5_J12_ThePttKeyStartsATurn_AltF2StartsTheRegionOverlay_ThePickerShowsTheMonitor()
    {
        WithApp(appLoop =>
        {
            SignInAsGuest(appLoop);
            Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady));
            Desktop.Do("key RightAlt down");
            Desktop.Do("wait user start speaking 5");
            Desktop.Do("key RightAlt up");
            Desktop.Do("wait ptt.stop 5");
            Assert.Contains("[pipecat] << ptt.start", Lines());

            Desktop.Do("input input-renderer-ready true");
            foreach (string command in new[] { "key RightAlt down", "key F2 down", "frames 2", "key F2 up", "key RightAlt up" }) Desktop.Do(command);
            Assert.Contains("[page input] <- {\"channel\":\"show-area\",\"args\":[]}", Lines());
            Desktop.Do("input start-show-area true");
            Assert.Contains(Lines(), l => l.StartsWith("[page area-overlay] <- {\"channel\":\"area-overlay-init\""));

            OpenSettings();
            Desktop.Do("settings display-thumbs-subscribe true");
            Desktop.Do("wait display-thumbs 5");
            string thumbs = Lines().First(l => l.StartsWith("[page settings] <- {\"channel\":\"display-thumbs\""));
            JToken display = JObject.Parse(thumbs.Substring(thumbs.IndexOf('{')))["args"][0]["displays"].Single();
            Assert.Equal(@"\\.\DISPLAY1", (string)display["id"]);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String((string)display["jpeg"]).Take(2)); // a JPEG
        });
    }

    static RectInt MainWindow()
    {
        Assert.True(WindowsAPI.TryGetWindowRect(WindowsAPI.MainHwnd, out RectInt rect));
        return rect;
    }
}
