/*
 * Scene component that keeps app-wide state in one place: UI mode, pttKey and showArea key
 * bindings, microphone, speaker and camera choices, session identity, streaming and voice toggles,
 * and output settings. Fields marked NonSerialized exist only at runtime and are not saved with
 * the scene.
 */
using System;
using UnityEngine;

public class AppData : MonoBehaviour
{
	/// <summary>
	/// Display modes for the app's UI; the selected one is held in uiMode.
	/// </summary>
	public enum UIMode
	{
		Hidden,
		Compact,
		PictureInPicture,
		FullScreen,
		CompactWithBackground,
		OnboardingRight,
		Holographic,
		PreOnboarding,
	}

	public string startSceneId;

	public AnimationGenerationSettings defaultAnimationGenerationSettings;
	
	public UIMode uiMode;
	public bool useElectronUIInEditor;
	/// <summary>
	/// Session identity values live only in memory and are never written to the serialized
	/// component.
	/// </summary>
	[NonSerialized] public string authToken;
	[NonSerialized] public string authUserId;
	[NonSerialized] public string posthogSessionId;
	public KeyCode pttKey;
	public KeyCode pttModifier;
	public KeyCode showAreaKey;
	public KeyCode showAreaModifier;
	public bool isWebcamEnabled;
	public string selectedCamera;
	/// <summary>
	/// The device lists start as empty arrays rather than null.
	/// </summary>
	[NonSerialized] public string[] availableMicrophones = Array.Empty<string>();
	[NonSerialized] public string[] availableMicrophoneIds = Array.Empty<string>();
	[NonSerialized] public AudioEndpoint[] availableSpeakerEndpoints = Array.Empty<AudioEndpoint>();
	public string selectedSpeakerId;
	[NonSerialized] public string[] availableCameras = Array.Empty<string>();
	public SceneData sceneData;
	[NonSerialized] public string userName;
	[NonSerialized] public string userEmail;
	[NonSerialized] public Action onTestSpeaker;
	[NonSerialized] public bool isTextInputFocused;
	[NonSerialized] public bool contextMenuOpen;
	public bool isScreenCaptureEnabled;
	public string screenCaptureDisplayId;
	public bool isPttKeyDown;
    public bool usePipecatBackend;
	public bool isStreamingModeEnabled;
	public bool isContinuousVoiceEnabled;
	public MicData micData = new MicData();
	public int targetFPS = 30;
	/// <summary>
	/// This runtime-only size defaults to 200 by 300 and takes these initial values on each load,
	/// since it is not serialized.
	/// </summary>
	[NonSerialized] public int pipWidth = 200;
	[NonSerialized] public int pipHeight = 300;

	[NonSerialized] public PipecatConnectionState pipecatConnectionState = new PipecatConnectionState();
	public bool isSpeakerOn = true;
	public float outputVolume = 1.0f;
	public bool isCharacterMusicEnabled = true;
	public bool useColourfulBackground = true;
	public bool isStartOnLoginEnabled = true;
}
