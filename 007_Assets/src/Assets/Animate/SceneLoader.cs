/*
 * Keeps at most one character scene loaded and reports loads, unloads and failures to the
 * ISceneLoaderListener components found on this object and its children. Awake registers the
 * singleton and starts Init. Init loads the build config asset, records the scene ids it lists and
 * registers them for download progress, then tells listeners the start scene is ready. Static
 * LoadScene and UnloadScene forward to the instance, whose load and unload paths share the scenes
 * list and run one at a time behind a one-slot semaphore. LoadCharacterScene looks ids up in the
 * config that Init fills in, so Init has to finish first. A scene that reaches INITED has its
 * SceneLoop published as SceneLoop.INSTANCE and the loader's own camera switched off; removing the
 * last scene reverses both.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

public class SceneLoader : MonoBehaviour
{
    public Camera camera;
    public UnityEngine.AddressableAssets.AssetReference characterBuildConfigRef;
    /// <summary>
    /// Gathered once in Awake; every event below is sent to them in this array's order.
    /// </summary>
    private ISceneLoaderListener[] sceneLoaderListeners;
    [HideInInspector] public CharactersBuildConfig charactersBuildConfig;

    /// <summary>
    /// Optional: every call on it is null-conditional, so leaving it unset only skips the timing
    /// calls.
    /// </summary>
    [FormerlySerializedAs("metricsTracker")] [SerializeField] private AnimationPerformanceTracker performanceTracker;

    /// <summary>
    /// The load path empties this list before adding a scene, so in normal use it holds zero or one
    /// entry; unloading always takes index 0.
    /// </summary>
    private List<CharacterScene> scenes = new List<CharacterScene>();

    /// <summary>
    /// Set by the first Awake only and cleared in OnDestroy only by that same component; the static
    /// accessors return fallback values while it is null.
    /// </summary>
    private static SceneLoader INSTANCE;

    /// <summary>True when a conversation SCENE is already built into this client and can be loaded without a download.</summary>
    public static bool IsSceneBuilt(string sceneId)
    {
        // Reads the set filled in Init, so every id returns false until the config has loaded; a
        // null or empty id is always false.
        return !string.IsNullOrEmpty(sceneId) && s_builtSceneIds.Contains(sceneId);
    }

    /// <summary>Id of the scene currently being downloaded, empty when idle.</summary>
    public static string LoadingSceneId => INSTANCE?.downloadProgressData?.loadingSceneId;

    /// <summary>0..1 byte progress of the current download for the given scene, -1 when unknown.</summary>
    public static float GetSceneDownloadProgress(string sceneId)
    {
        if (INSTANCE == null) return -1f;
        return SceneDownloadProgress.Get(INSTANCE.downloadProgressData, sceneId);
    }

    /// <summary>First loaded conversation scene, regardless of load state — used to read back its measured height.</summary>
    public static bool TryGetFirstCharacterSceneId(out string sceneId)
    {
        if (INSTANCE == null)
        {
            sceneId = string.Empty;
            return false;
        }

        // Returns on the first iteration, so only the first entry is read whatever its state; an
        // empty list falls through to false.
        foreach (CharacterScene scene in INSTANCE.scenes)
        {
            sceneId = scene.SceneId;
            return true;
        }

        sceneId = string.Empty;
        return false;
    }

    /// <summary>First conversation scene that finished loading, or null when none is ready to animate.</summary>
    public static CharacterScene GetFirstInitedCharacterScene()
    {
        if (INSTANCE == null) return null;

        foreach (CharacterScene scene in INSTANCE.scenes)
        {
            if (scene.State == CharacterScene.SceneState.INITED) return scene;
        }

        return null;
    }

    /// <summary>
    /// One object shared with every CharacterScene created here and with SceneDownloadProgress, so
    /// LoadingSceneId and the progress query read what the downloads write.
    /// </summary>
    private readonly SceneDownloadProgressData downloadProgressData = new SceneDownloadProgressData();
    /// <summary>
    /// Static so IsSceneBuilt works without an instance; Init clears and rebuilds it.
    /// </summary>
    private static readonly HashSet<string> s_builtSceneIds = new HashSet<string>();
    private const int DownloadProgressLogFrames = 15;
    /// <summary>
    /// Initial and maximum count 1, so only one LoadCharacterScene or UnloadCharacterScene body
    /// runs at a time. UnloadOneSceneCore takes no gate and is only called by code already holding
    /// it.
    /// </summary>
    private readonly SemaphoreSlim loadGate = new SemaphoreSlim(1, 1);

    // Called when the GameObject this component is on is created
    private void Awake()
    {
        // A second SceneLoader logs and returns before gathering listeners or calling Init,
        // leaving the first instance in charge.
        if (INSTANCE != null)
        {
            Debug.LogError("Scene loader already exist");
            return;
        }

        INSTANCE = this;

        // Must come before Init, which notifies these listeners once its awaits finish.
        sceneLoaderListeners = gameObject.GetComponentsInChildren<ISceneLoaderListener>();
        Init();
    }

    /// <summary>
    /// Method Init
    /// </summary>
    private async void Init()
    {
        var loadCharacterAssetTask = characterBuildConfigRef.LoadAssetAsync<CharactersBuildConfig>();

        // Yields each pass so the frame loop keeps running until the addressable load reports
        // done.
        while (!loadCharacterAssetTask.IsDone)
        {
            await Task.Yield();
        }
        
        // On failure the config stays null and no listener is notified.
        if (loadCharacterAssetTask.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
        {
            throw new Exception("Unity: Couldn't load CharacterBuildConfig");
        }

        charactersBuildConfig = loadCharacterAssetTask.Result;

        // Scenes resolvable from assets already on this device, take no download.
        s_builtSceneIds.Clear();
        foreach (CharactersBuildConfig.SceneBuildData sceneBuildData in charactersBuildConfig.scenes)
        {
            if (!string.IsNullOrEmpty(sceneBuildData.id))
            {
                s_builtSceneIds.Add(sceneBuildData.id);
            }
        }

        SceneDownloadProgress.RegisterScenes(downloadProgressData, charactersBuildConfig);

        loadCharacterAssetTask.Release();

        Debug.Log("Unity: start scene is loaded");

        for (int i = 0; i < sceneLoaderListeners.Length; i++)
        {
            sceneLoaderListeners[i].OnStartSceneInited();
        }
    }

    /// <summary>
    /// Method LoadScene
    /// </summary>
    public static async Task LoadScene(string sceneId)
    {
        try
        {
            Debug.Log($"Unity: SceneLoader.LoadScene sceneId {sceneId}, INSTANCE: {INSTANCE}");
            await INSTANCE.LoadCharacterScene(sceneId);
        }
        catch (Exception e)
        {
            Debug.LogException(e);

            // Covers exceptions escaping LoadCharacterScene; that method itself catches only those
            // thrown by LoadAndInit.
            for (int i = 0; i < INSTANCE.sceneLoaderListeners.Length; i++)
            {
                INSTANCE.sceneLoaderListeners[i].OnSceneLoadingFailed(sceneId, "Unity: scene loading is failed:  " + e);
            }
        }
    }

    /// <summary>
    /// Method UnloadScene
    /// </summary>
    public static void UnloadScene()
    {
        INSTANCE.UnloadCharacterScene();
    }

    /// <summary>
    /// Loads one Animate conversation SCENE, unloading any scene loaded before. Loads and unloads run one at a time
    /// through the load gate.
    /// </summary>
    public async Task LoadCharacterScene(string sceneId)
    {
        Debug.Log("Unity: SceneLoader.LoadCharacterScene " + sceneId);

        await loadGate.WaitAsync();
        try
        {
            // A scene with the same id that is LOADING, LOADED or INITED makes the call a no-op
            // that sends no events; entries in any other state are skipped and the load goes
            // ahead.
            foreach (CharacterScene characterScene_ in scenes)
            {
                if (characterScene_.SceneId.Equals(sceneId))
                {
                    switch (characterScene_.State)
                    {
                        case CharacterScene.SceneState.LOADING:
                        case CharacterScene.SceneState.LOADED:
                        case CharacterScene.SceneState.INITED:
                            return;
                        default:
                            continue;
                    }
                }
            }

            // Unloads every existing scene first, so the new one is the only entry.
            while (scenes.Count > 0)
            {
                await UnloadOneSceneCore();
            }

            var sceneRef = GetSceneRef(sceneId);
            var characterScene = new CharacterScene(sceneId, sceneRef, downloadProgressData);
            scenes.Add(characterScene);

            performanceTracker?.OnSceneLoadStarted();

            try
            {
                await characterScene.LoadAndInit();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                // Removed so a scene that threw is not unloaded or matched by id later.
                scenes.Remove(characterScene);

                for (int i = 0; i < sceneLoaderListeners.Length; i++)
                {
                    sceneLoaderListeners[i].OnSceneLoadingFailed(sceneId, $"Unity: Scene {sceneId} load threw: {ex}");
                }

                return;
            }

            // Any state other than INITED drops the scene from the list. Only LOADING_FAILED
            // notifies listeners; any other state ends silently.
            if (characterScene.State == CharacterScene.SceneState.INITED)
            {
                performanceTracker?.OnSceneLoadCompleted();

                // The loader's camera is hidden while the loaded scene renders and switched back
                // on when the list empties.
                camera.gameObject.SetActive(false);
                // Set before listeners run, so their handlers already see the new loop.
                SceneLoop.INSTANCE = characterScene.SceneLoop;

                for (int i = 0; i < sceneLoaderListeners.Length; i++)
                {
                    sceneLoaderListeners[i].OnSceneLoaded(sceneId, characterScene.SceneLoop.sceneData);
                }

                Debug.Log("Unity: SceneLoader.LoadCharacterScene: scene loaded. Id: " + sceneId);
            }
            else
            {
                scenes.Remove(characterScene);
                
                if (characterScene.State == CharacterScene.SceneState.LOADING_FAILED)
                {
                    for (int i = 0; i < sceneLoaderListeners.Length; i++)
                    {
                        sceneLoaderListeners[i].OnSceneLoadingFailed(sceneId, characterScene.LoadError ?? "Unity: Scene " + sceneId + " loading is failed");
                    }
                }
            }
        }
        finally
        {
            // Released in finally, so a throw or the early return for an already-loaded id cannot
            // leave the gate held and block every later load or unload.
            loadGate.Release();
        }
    }

    /// <summary>
    /// First scene that finished loading, or null when none is ready.
    /// </summary>
    public CharacterScene GetCurrentInitedScene()
    {
        foreach (CharacterScene scene in scenes)
        {
            if (scene.State == CharacterScene.SceneState.INITED) return scene;
        }

        return null;
    }

    /// <summary>
    /// UnloadCharacterScene
    /// </summary>
    public async Task UnloadCharacterScene()
    {
        await loadGate.WaitAsync();
        try
        {
            await UnloadOneSceneCore();
        }
        finally
        {
            loadGate.Release();
        }
    }

    private async Task UnloadOneSceneCore()
    {
        // With nothing loaded it returns without touching the camera or sending events.
        if (scenes.Count <= 0) return;

        CharacterScene firstScene = scenes[0];
        // Removed before awaiting Unload, so the list no longer shows the scene while it unloads.
        scenes.RemoveAt(0);

        await firstScene.Unload();

        // Camera and SceneLoop.INSTANCE are restored only when the last scene has gone.
        if (scenes.Count == 0)
        {
            camera.gameObject.SetActive(true);
            SceneLoop.INSTANCE = null;
        }

        // OnSceneUnloaded is sent only if Unload left the scene UNLOADED; otherwise the removal is
        // silent.
        if (firstScene.State == CharacterScene.SceneState.UNLOADED)
        {
            for (int i = 0; i < sceneLoaderListeners.Length; i++)
            {
                sceneLoaderListeners[i].OnSceneUnloaded(firstScene.SceneId);
            }

            Debug.Log("Unity: scene unloaded. Id: " + firstScene.SceneId);
        }
    }

    /// <summary>
    /// GetSceneRef
    /// </summary>
    private UnityEngine.AddressableAssets.AssetReference GetSceneRef(string sceneId)
    {
        // Linear search by exact, case-sensitive id match. An unknown id logs an error and returns
        // null, which the load path passes straight to CharacterScene.
        for (int i = 0; i < charactersBuildConfig.scenes.Count; i++)
        {
            var sceneBuildData = charactersBuildConfig.scenes[i];

            if (sceneBuildData.id.Equals(sceneId))
            {
                return sceneBuildData.sceneRef;
            }
        }

        Debug.LogError("Unity: Invalid scene id " + sceneId);
        return null;
    }

    /// <summary>
    /// OnDestroy
    /// </summary>
    private void OnDestroy()
    {
        // Only the registered instance clears the static, so destroying a rejected duplicate
        // leaves the active loader reachable.
        if (INSTANCE == this) INSTANCE = null;
    }
}
