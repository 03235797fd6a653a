using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.StandIn;

// The host script's keyboard and mouse commands for Unity's Input: `key <name> down|up` (a KeyCode name in any case: space,
// f2, a) and `mouse <x> <y> [down|up]` (the cursor to screen pixel x, y from the top left, as Windows counts; Input sees it in
// the main window, y up; with the left button going down or up). Input sees them from the next frame.
public static class InputHost
{
    public static bool Do(string[] words)
    {
        switch (words[0])
        {
            case "key" when words.Length == 3 && Enum.TryParse(words[1], true, out KeyCode key):
                InputDevices.Key(key, words[2] == "down");
                return true;
            case "mouse" when words.Length >= 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                                                && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                WindowsAPI.TryGetWindowRect(WindowsAPI.MainHwnd, out RectInt window); // Unity counts from the player window's (borderless) client area, y up
                InputDevices.Mouse(x - window.x, Screen.height - (y - window.y));
                if (words.Length > 3)
                {
                    InputDevices.Key(KeyCode.Mouse0, words[3] == "down");
                }
                return true;
            default:
                return false;
        }
    }
}
