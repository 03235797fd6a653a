using UnityEngine;

/// <summary>
/// Builds the activity pipeline's platform parts: the Windows detector and loopback
/// capture on Windows; elsewhere the host (the app Unity runs in) tells: its dance mode is a music app playing in
/// its own process, and it feeds the audio.
/// </summary>
public static class ActivityPlatform
{
    static bool IsWindows =>
        Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;

    public static IActivityDetector CreateDetector()
    {
        return IsWindows ? new ActivityDetector() : new HostActivityDetector();
    }

    public static IActivityHostState CreateHostState()
    {
        return new SceneLoopHostState();
    }

    public static IAudioCaptureSource CreateAudioCaptureSource()
    {
        return IsWindows ? new SpotifyAudioCapture() : new BridgeAudioCaptureSource();
    }

    class HostActivityDetector : IActivityDetector
    {
        public DetectionContext Detect() => BridgeAudioCaptureSource.DanceMode
            ? new DetectionContext { musicAppPid = System.Environment.ProcessId }
            : DetectionContext.None;

        public void Dispose() { }
    }

    // The host is the running scene: SceneLoop with its character and effects.
    class SceneLoopHostState : IActivityHostState
    {
        public bool IsLive => SceneLoop.INSTANCE != null && (!IsWindows || LoginService.HasStoredAuth); // elsewhere the host signs in

        public CharacterData CurrentCharacter => SceneLoop.INSTANCE?.sceneData?.characterData;

        public EffectsData CurrentEffects => SceneLoop.INSTANCE?.sceneData?.effectsData;
    }
}
