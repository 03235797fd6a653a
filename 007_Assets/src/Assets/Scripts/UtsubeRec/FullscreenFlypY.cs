using UnityEngine;

// Turns the fullscreen vertical flip on and off, so recorded frames come out upright.
public static class FullscreenFlypY
{
    public const string Keyword = "_FULLSCREEN_FLIP_Y";

    public static void Enable()
    {
        Shader.EnableKeyword(Keyword);
    }

    public static void Disable()
    {
        Shader.DisableKeyword(Keyword);
    }
}
