using UnityEngine;

/// <summary>
/// Builds the activity pipeline's platform parts: the Windows detector and loopback
/// capture on Windows; elsewhere a detector that senses nothing and audio fed by the host.
/// </summary>
public static class ActivityPlatform
{
    static bool IsWindows =>
        Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;

    public static IActivityDetector CreateDetector()
    {
        return IsWindows ? new ActivityDetector() : new NoActivityDetector();
    }

    public static IActivityHostState CreateHostState()
    {
        return new SceneLoopHostState();
    }

    public static IAudioCaptureSource CreateAudioCaptureSource()
    {
        return IsWindows ? new SpotifyAudioCapture() : new BridgeAudioCaptureSource();
    }

    class NoActivityDetector : IActivityDetector
    {
        public DetectionContext Detect() => DetectionContext.None;

        public void Dispose() { }
    }

    // The host is the running scene: SceneLoop with its character and effects.
    class SceneLoopHostState : IActivityHostState
    {
        public bool IsLive => SceneLoop.INSTANCE != null && LoginService.HasStoredAuth;

        public CharacterData CurrentCharacter => SceneLoop.INSTANCE?.sceneData?.characterData;

        public EffectsData CurrentEffects => SceneLoop.INSTANCE?.sceneData?.effectsData;
    }
}
