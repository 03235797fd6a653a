using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Manages the native SwiftUI overlay on top of Unity.
/// Creates it at runtime and registers C# callbacks for Swift to call.
/// </summary>
public class NativeSwiftUIOverlayController : MonoBehaviour, ISceneLoaderListener
{
    private const string DLLName = "UnityBridge";

    private bool overlayCreated = false;

    #region P/Invoke — SwiftUI Overlay Lifecycle

    [DllImport(DLLName, EntryPoint = "CreateSwiftUIOverlay")]
    private static extern void CreateSwiftUIOverlay();

    [DllImport(DLLName, EntryPoint = "DestroySwiftUIOverlay")]
    private static extern void DestroySwiftUIOverlay();

    #endregion

    #region P/Invoke — Character Loading

    [DllImport(DLLName, EntryPoint = "RegisterCharacterCallbacks")]
    private static extern void RegisterCharacterCallbacks(IntPtr load, IntPtr unload);

    #endregion
    
    #region P/Invoke — C# → Swift event notifications

    [DllImport(DLLName, EntryPoint = "NotifyStartSceneLoaded")]
    private static extern void NotifyStartSceneLoaded();

    [DllImport(DLLName, EntryPoint = "NotifyCharacterLoaded")]
    private static extern void NotifyCharacterLoaded(string characterId);

    [DllImport(DLLName, EntryPoint = "NotifyCharacterLoadingFailed")]
    private static extern void NotifyCharacterLoadingFailed(string characterId, string errorMessage);

    [DllImport(DLLName, EntryPoint = "NotifyCharacterUnloaded")]
    private static extern void NotifyCharacterUnloaded(string characterId);

    [DllImport(DLLName, EntryPoint = "_NotifyAnimationIsComplete")]
    private static extern void _NotifyAnimationIsComplete();

    [DllImport(DLLName, EntryPoint = "_NotifyEngineAudioIsComplete")]
    private static extern void _NotifyEngineAudioIsComplete();

    [DllImport(DLLName, EntryPoint = "_NotifyCharacterSpeechIsCompleted")]
    private static extern void _NotifyCharacterSpeechIsCompleted(string speechId);

    [DllImport(DLLName, EntryPoint = "_NotifyCharacterSpeechInterrupted")]
    private static extern void _NotifyCharacterSpeechInterrupted(string speechId);

    [DllImport(DLLName, EntryPoint = "_NotifyInferenceAudioBatch")]
    private static extern void _NotifyInferenceAudioBatch(IntPtr audio, int audioLength, bool isFirst);

    [DllImport(DLLName, EntryPoint = "_NotifyInferenceAudioInterrupt")]
    private static extern void _NotifyInferenceAudioInterrupt();

    #endregion
    
    #region P/Invoke — AI
    
    [DllImport(DLLName, EntryPoint = "RegisterSpeechCallbacks")]
    private static extern void RegisterSpeechCallbacks(
        IntPtr append,
        IntPtr complete,
        IntPtr interruptInference, 
        IntPtr interruptAnimation,
        IntPtr interruptAndPlay,
        IntPtr listening,
        IntPtr generationSettings);
    
    #endregion
    
    #region P/Invoke — Speech Playback & Settings

    [DllImport(DLLName, EntryPoint = "RegisterCharacterControlCallbacks")]
    private static extern void RegisterCharacterControlCallbacks(
        IntPtr playEffect,
        IntPtr personality,
        IntPtr background,
        IntPtr frameTimeCounter,
        IntPtr changeCamera,
        IntPtr backgroundAlpha);

    [DllImport(DLLName, EntryPoint = "RegisterSceneCallbacks")]
    private static extern void RegisterSceneCallbacks(
        IntPtr setAssetBundlesPath,
        IntPtr getDownloadProgress);
    
    [DllImport(DLLName, EntryPoint = "_NotifySceneVisualStateChanged")]
    private static extern void _NotifySceneVisualStateChanged(string json);

    #endregion
    
    #region Delegate Types
    // Used when registering function pointers with the Swift plugin.

    private delegate void LoadCharacterDelegate(
        string sceneId,
        string launchConfig
    );

    private delegate void UnloadCharacterDelegate();
    
    private delegate void AppendInferenceSpeechDelegate(IntPtr speechId, IntPtr audio, Int32 audioLength);
    private delegate void CompleteInferenceSpeechDelegate(IntPtr speechId);
    private delegate void InterruptInferenceDelegate();
    private delegate void InterruptDelegate();
    private delegate void InterruptAndPlayDelegate(int id, bool ultimate);
    private delegate void SetListeningDelegate(bool enabled);
    private delegate void UpdateGenerationSettingsDelegate(int bodyDenoiseSteps, int faceDenoiseSteps, int animationStyle, int faceAnimationStyle);

    private delegate void PlayEffectDelegate(IntPtr id, bool writeToReview);
    private delegate void UpdatePersonalityDelegate(int index);
    private delegate void ChangeActiveBackgroundDelegate(int index);
    private delegate void SetFrameTimeCounterVisibleDelegate(bool visible);
    private delegate void ChangeActiveCameraDelegate(int cameraIndex);
    private delegate void SetBackgroundAlphaDelegate(float alpha);

    private delegate void SetAssetBundlesURLDelegate(IntPtr url);
    private delegate float GetSceneDownloadProgressDelegate(IntPtr sceneId);

    #endregion
    
    private static bool IsNativeAvailable
    {
        get
        {
#if !UNITY_EDITOR && UNITY_IOS
            return true;
#else
            return false;
#endif
        }
    }

    private System.Collections.IEnumerator Start()
    {
        if (!IsNativeAvailable)
        {
            Debug.Log("[UnityBridge] Native plugin not available on this platform/editor — skipping overlay creation");
            yield break;
        }

        yield return null;
        yield return null;

        RegisterCallbacks();
        CreateSwiftUIOverlay();
        overlayCreated = true;
    }

    // Kept referenced so their thunks stay alive while Swift holds the function pointers
    private static readonly System.Collections.Generic.List<Delegate> registeredCallbacks = new System.Collections.Generic.List<Delegate>();

    private static IntPtr Keep<T>(T callback) where T : Delegate
    {
        registeredCallbacks.Add(callback);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    private void RegisterCallbacks()
    {
        RegisterCharacterCallbacks(
            Keep<LoadCharacterDelegate>(OnLoadCharacterFromSwift),
            Keep<UnloadCharacterDelegate>(OnUnloadCharacterFromSwift)
        );

        RegisterSpeechCallbacks(
            append: Keep<AppendInferenceSpeechDelegate>(NativeApiDelegateImpl.AppendInferenceSpeech),
            complete: Keep<CompleteInferenceSpeechDelegate>(NativeApiDelegateImpl.CompleteInferenceSpeech),
            interruptInference: Keep<InterruptInferenceDelegate>(NativeApiDelegateImpl.InterruptInference),
            interruptAnimation: Keep<InterruptDelegate>(NativeApiDelegateImpl.Interrupt),
            interruptAndPlay: Keep<InterruptAndPlayDelegate>(NativeApiDelegateImpl.InterruptAndPlay),
            listening: Keep<SetListeningDelegate>(NativeApiDelegateImpl.SetListening),
            generationSettings: Keep<UpdateGenerationSettingsDelegate>(NativeApiDelegateImpl.UpdateAnimationGenerationSettings)
        );
        
        RegisterCharacterControlCallbacks(
            playEffect: Keep<PlayEffectDelegate>(NativeApiDelegateImpl.PlayEffect),
            personality: Keep<UpdatePersonalityDelegate>(UpdatePersonalityBridge),
            background: Keep<ChangeActiveBackgroundDelegate>(BackgroundsNativeApiDelegateImpl.ChangeActiveBackground),
            frameTimeCounter: Keep<SetFrameTimeCounterVisibleDelegate>(NativeApiDelegateImpl.SetFrameTimeCounterVisible),
            changeCamera: Keep<ChangeActiveCameraDelegate>(NativeApiDelegateImpl.ChangeActiveCamera),
            backgroundAlpha: Keep<SetBackgroundAlphaDelegate>(SetBackgroundAlphaBridge)
        );

        RegisterSceneCallbacks(
            setAssetBundlesPath: Keep<SetAssetBundlesURLDelegate>(SetAssetBundlesURLBridge),
            getDownloadProgress: Keep<GetSceneDownloadProgressDelegate>(NativeApiDelegateImpl.GetSceneDownloadProgress)
        );
        
        WardrobeMacBridge.Register();

        Debug.Log("[UnityBridge] Registered all callbacks with Swift plugin");
    }

    #region Inbound C# Bridges for Swift

    [MonoPInvokeCallback(typeof(UpdatePersonalityDelegate))]
    private static void UpdatePersonalityBridge(Int32 index)
    {
        GrokNativeApiDelegateImpl.UpdatePersonality(index);
    }

    [MonoPInvokeCallback(typeof(SetAssetBundlesURLDelegate))]
    private static void SetAssetBundlesURLBridge(IntPtr url)
    {
        AssetBundlesUrlController.SetRemoteAssetBundlesURL(url);
    }

    [MonoPInvokeCallback(typeof(SetBackgroundAlphaDelegate))]
    private static void SetBackgroundAlphaBridge(float alpha)
    {
        if (SceneLoop.INSTANCE != null && SceneLoop.INSTANCE.sceneData != null)
        {
            SceneLoop.INSTANCE.sceneData.backgroundAlpha = alpha;
        }
    }

    [MonoPInvokeCallback(typeof(LoadCharacterDelegate))]
    private static void OnLoadCharacterFromSwift(string sceneId, string launchConfig)
    {
        Debug.Log($"[UnityBridge] Swift requested LoadCharacter: {sceneId}, launchConfig: {launchConfig}");
        LaunchConfiguration.Parse(string.IsNullOrEmpty(launchConfig) ? null : launchConfig);
        NativeApp.INSTANCE.LoadCharacter(sceneId);
    }

    [MonoPInvokeCallback(typeof(UnloadCharacterDelegate))]
    private static void OnUnloadCharacterFromSwift()
    {
        Debug.Log("[UnityBridge] Swift requested UnloadCharacter");
        NativeApp.INSTANCE.UnloadCurrentCharacter();
    }

    #endregion

    public void OnStartSceneInited()
    {
        Debug.Log("[UnityBridge] Start scene initialized");
    }

    public static void NotifyInferenceReady()
    {
        if (!IsNativeAvailable) return;
        NotifyStartSceneLoaded();
    }

    public void OnSceneLoaded(string id, SceneData sceneData)
    {
        Debug.Log($"[UnityBridge] Notifying Swift: character loaded: {id}");
        if (IsNativeAvailable)
        {
            NotifyCharacterLoaded(id);
        }
    }

    public void OnSceneLoadingFailed(string id, string errorMessage)
    {
        Debug.Log($"[UnityBridge] Notifying Swift: character loading failed: {id} — {errorMessage}");
        if (IsNativeAvailable)
        {
            NotifyCharacterLoadingFailed(id, errorMessage);
        }
    }

    public void OnSceneUnloaded(string id)
    {
        Debug.Log($"[UnityBridge] Notifying Swift: character unloaded: {id}");
        if (IsNativeAvailable)
        {
            NotifyCharacterUnloaded(id);
        }
    }

    public static void NotifyAnimationIsComplete()
    {
        if (!IsNativeAvailable) return;
        _NotifyAnimationIsComplete();
    }

    public static void NotifyAudioIsComplete()
    {
        if (!IsNativeAvailable) return;
        _NotifyEngineAudioIsComplete();
    }

    public static void NotifyCharacterSpeechIsCompleted(string speechId)
    {
        if (!IsNativeAvailable) return;
        _NotifyCharacterSpeechIsCompleted(speechId);
    }

    public static void NotifyCharacterSpeechInterrupted(string speechId)
    {
        if (!IsNativeAvailable) return;
        _NotifyCharacterSpeechInterrupted(speechId);
    }

    public static void NotifyInferenceAudioBatch(IntPtr audio, int audioLength, bool isFirst)
    {
        if (!IsNativeAvailable) return;
        _NotifyInferenceAudioBatch(audio, audioLength, isFirst);
    }
    
    public static void NotifyInferenceAudioInterrupt()
    {
        if (!IsNativeAvailable) return;
        _NotifyInferenceAudioInterrupt();
    }

    public static void NotifySceneVisualStateChanged(string json)
    {
        if (!IsNativeAvailable) return;
        _NotifySceneVisualStateChanged(json);
    }

    private void OnApplicationQuit()
    {
        if (overlayCreated)
        {
            DestroySwiftUIOverlay();
            overlayCreated = false;
        }
    }
}
