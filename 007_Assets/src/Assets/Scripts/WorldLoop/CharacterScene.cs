/*
 * Loads one scene additively through Addressables, waits for its SceneData to report inited, then
 * exposes its SceneLoop, recording progress in State. LoadAndInit runs only from NONE. A load that
 * makes no download or percent progress for MAX_LOADING_TIME seconds counts as stalled. A missing
 * SceneData or an init timeout unloads the scene and ends in LOADING_FAILED with LoadError set.
 * Unload either sets isLoadingCanceled, which LoadAndInit checks after the load and during the
 * init wait, or unloads directly. It then polls until State reaches UNLOADED, UNLOADING_FAILED or
 * LOADING_FAILED.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

public class CharacterScene
{
    /// <summary>
    /// Set by Unload while LOADING or LOADED and never cleared. LoadAndInit refuses any state but
    /// NONE, so each instance loads at most once.
    /// </summary>
    private bool isLoadingCanceled;
    private SceneInstance loadedSceneInstance;
    public string SceneId { get; }
    public string CurrentCharacterId { get; set; }
    private AssetReference SceneAssetReference { get; }
    private SceneDownloadProgressData DownloadProgressData { get; }
    
    public SceneState State { get; private set; }
    public SceneLoop SceneLoop { get; private set; }
    public string LoadError { get; private set; }

    public CharacterScene(string sceneId, AssetReference sceneAssetReference,
                SceneDownloadProgressData downloadProgressData)
  {
    SceneId = sceneId;
    SceneAssetReference = sceneAssetReference;
    DownloadProgressData = downloadProgressData;
    State = SceneState.NONE;
  }
    
    public enum SceneState{ NONE, LOADING, LOADING_FAILED, LOADED, INITED, UNLOADING, UNLOADING_FAILED, UNLOADED }

    /// <summary>
    /// Seconds without progress, not a limit on total load time. Being public static, a change
    /// affects every instance, and the value also appears in the stall error text.
    /// </summary>
    public static float MAX_LOADING_TIME = 20;
    public async Task LoadAndInit()
    {
        Debug.Log("Unity: CharacterScene.Load");
        // Any state other than NONE throws, so a second call on the same instance fails.
        if (State != SceneState.NONE)
        {
            throw new Exception($"Unity: CharacterScene.Load: Couldn't load scene, invalid scene state {State}");
        }
        State = SceneState.LOADING;
        // Fails without starting a load: State becomes LOADING_FAILED and the reason goes to
        // LoadError.
        if (SceneAssetReference == null || !SceneAssetReference.RuntimeKeyIsValid())
        {
            Debug.LogError("Unity: CharacterScene.Load: no valid AssetReference for scene id " + SceneId);
            LoadError = "No valid AssetReference for scene " + SceneId;
            State = SceneState.LOADING_FAILED;
            return;
        }
        float startLoadingTime = Time.realtimeSinceStartup;
        // Additive load with activateOnLoad true and priority 100, so the scene activates as soon
        // as the handle completes.
        AsyncOperationHandle<SceneInstance> loadSceneAsync = Addressables.LoadSceneAsync(
            SceneAssetReference,
            LoadSceneMode.Additive, true, 100);
        // Lets other code read download progress from the running handle; both fields are cleared
        // after the loop whatever the outcome.
        DownloadProgressData.loadingSceneId = SceneId;
        DownloadProgressData.loadingHandle = loadSceneAsync;
        // Stall watchdog, not an absolute ceiling: a cold fetch of a real-size scene
        // bundle can legitimately take minutes, and bytes still flowing means the
        // download is alive. Only no progress for MAX_LOADING_TIME is a hang.
        float lastProgressTime = startLoadingTime;
        // The -1 sentinels make the first iteration always count as progress, since
        // PercentComplete is never below zero.
        long lastDownloadedBytes = -1;
        float lastPercent = -1f;
        while (!loadSceneAsync.IsDone)
        {
            DownloadStatus status = loadSceneAsync.GetDownloadStatus();
            // A change in downloaded bytes or a rise in percent counts as progress. Example: with
            // MAX_LOADING_TIME at 20, if bytes and percent stay flat from 30 s onward, the loop
            // breaks at 50 s with the handle still not done.
            if (status.DownloadedBytes != lastDownloadedBytes ||
                loadSceneAsync.PercentComplete > lastPercent)
            {
                lastDownloadedBytes = status.DownloadedBytes;
                lastPercent = loadSceneAsync.PercentComplete;
                lastProgressTime = Time.realtimeSinceStartup;
            }

            if (Time.realtimeSinceStartup - lastProgressTime >= MAX_LOADING_TIME)
            {
                break;
            }
            // Hands control back so the loop resumes later instead of blocking the main thread.
            await Task.Yield();
        }
        DownloadProgressData.loadingSceneId = null;
        DownloadProgressData.loadingHandle = default;
        // Also reached after a stall break, because a handle that is not done has not Succeeded,
        // so stalls and errors share this path.
        if (loadSceneAsync.Status != AsyncOperationStatus.Succeeded)
        {
            // Uses the operation's exception when there is one; otherwise the message
            // distinguishes a finished failure from a stall.
            string cause = loadSceneAsync.OperationException?.ToString();
            if (cause == null)
            {
                cause = loadSceneAsync.IsDone
                    ? "Could not load scene " + SceneId
                    : $"Scene {SceneId} load stalled for {MAX_LOADING_TIME}s";
            }
            LoadError = cause;
            if (!loadSceneAsync.IsDone)
            {
                Debug.LogError($"Unity: CharacterScene.Load: scene load stalled for {MAX_LOADING_TIME}s " +
                    $"(downloaded {lastDownloadedBytes} bytes, {Time.realtimeSinceStartup - startLoadingTime:F0}s total)");
            }
            Debug.LogError("Unity: CharacterScene.Load: Couldn't load scene id: " + SceneId);
            LogBundlesRewrittenSinceBoot();
            // Releases the handle, including a stalled one that is still running, before marking
            // the failure.
            Addressables.Release(loadSceneAsync);
            State = SceneState.LOADING_FAILED;
            return;
        }
        Debug.Log(
            $"Unity: CharacterScene.Load: scene {SceneId} is loaded . Loading time: {Time.realtimeSinceStartup - startLoadingTime}");
        
        var sceneInstance = loadSceneAsync.Result;
        
        // Unload during LOADING only sets this flag, so the load finishes first and is unloaded
        // here. UnloadScene is not awaited: LoadAndInit returns while State is UNLOADING, and
        // Unload's poll waits for the end state.
        if (isLoadingCanceled)
        {
            UnloadScene(sceneInstance);
            return;
        }
        
        State = SceneState.LOADED;
        loadedSceneInstance = sceneInstance;
        var scene = sceneInstance.Scene;
        // Making it the active scene puts objects created afterwards into this scene.
        SceneManager.SetActiveScene(scene);
        SceneData sceneData = FindSceneData(scene);
        if (sceneData == null)
        {
            Debug.LogError("Unity: CharacterScene.Load: Invalid scene " + SceneId + " was loaded. Couldn't find SceneData");
            await UnloadFailedScene("SceneData not found in scene " + SceneId);
            return;
        }
        float startWaitingTime = Time.realtimeSinceStartup;
        float timeout = GetInitTimeout(sceneData);
        // Polls until SceneData reports inited, the timeout elapses or Unload cancels. Unlike the
        // download watchdog, this limit is absolute, measured from startWaitingTime.
        while (!sceneData.inited && Time.realtimeSinceStartup - startWaitingTime < timeout && !isLoadingCanceled )
        {
            await Task.Yield();
        }
        // A cancel during the init wait unloads the already loaded scene, again without awaiting.
        if (isLoadingCanceled)
        {
            UnloadScene(loadedSceneInstance);
            return;
        }

        // On timeout the scene is unloaded and State ends as LOADING_FAILED, not UNLOADED.
        if (!sceneData.inited)
        {
            Debug.LogError("Unity: CharacterScene.Load: Scene " + SceneId + " wasn't inited. The initialization took too long.");
            await UnloadFailedScene($"Scene {SceneId} initialization timed out after {timeout}s");
            return;
        }
        // SceneLoop is read from the same object as SceneData; if that object has none, SceneLoop
        // is null while State is still INITED.
        this.SceneLoop = sceneData.GetComponent<SceneLoop>();
        State = SceneState.INITED;
    }

  /// <summary>
  /// A scene can set its own timeout; otherwise the wait is 5 s more than the outfit loading limit.
  /// </summary>
  private float GetInitTimeout(SceneData sceneData)
  {
    if (sceneData.overrideSceneInitTimeout)
    {
      return sceneData.initTimeout;
    }
    return 5 + CharacterOutfitData.MAX_LOADING_TIME;
  }
    
  /// <summary>
  /// Returns the first root object carrying SceneData, in GetRootGameObjects order; children are
  /// not searched.
  /// </summary>
  private SceneData FindSceneData(Scene scene)
  {
    foreach (GameObject obj in scene.GetRootGameObjects())
    {
      SceneData data = obj.GetComponent<SceneData>();
      if (data != null)
      {
        return data;
      }
    }
    return null;
  }

    /// <summary>
    /// For LOADING or LOADED it only flags cancellation and lets LoadAndInit unload. For
    /// LOADING_FAILED or INITED it unloads here. UNLOADING and UNLOADING_FAILED go straight to the
    /// poll.
    /// </summary>
    public async Task Unload()
    {
        switch (State)
        {
            case SceneState.UNLOADED:
                return;
            case SceneState.LOADING:
            case SceneState.LOADED:
                isLoadingCanceled = true;
                break;
            case SceneState.LOADING_FAILED:
            case SceneState.INITED:
                await UnloadScene(loadedSceneInstance);
                break;
        }

        // LOADING_FAILED is an end state because failed loads stop there and UnloadFailedScene
        // sets it after unloading.
        while(State is not SceneState.UNLOADED and not SceneState.UNLOADING_FAILED and not SceneState.LOADING_FAILED)
        {
            await Task.Yield();
        }
    }

    /// <summary>
    /// Replaces the UNLOADED or UNLOADING_FAILED state that UnloadScene left, so callers see a
    /// failed load, with the reason in LoadError.
    /// </summary>
    private async Task UnloadFailedScene(string error)
    {
        LoadError = error;
        await UnloadScene(loadedSceneInstance);
        State = SceneState.LOADING_FAILED;
    }
    
    /// <summary>
    /// On a corrupt scene bundle, check whether the streaming-assets bundles were
    /// written in the current process: if so the corruption comes from a rewrite of
    /// the live player (in-place install/patch update over open .bundle files), not
    /// from the build itself.
    /// </summary>
    private static void LogBundlesRewrittenSinceBoot()
    {
        // Any file error is caught and logged as a warning, so this diagnostic never changes the
        // load-failure path.
        try
        {
            // Windows 64-bit Addressables bundle folder under streaming assets; where it does not
            // exist, the scan is skipped.
            var windowsPath = Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64");
            if (!Directory.Exists(windowsPath))
            {
                return;
            }
            // Estimates process start as now minus the time since startup; a bundle last written
            // after that was written while this process ran.
            DateTime processStart = DateTime.Now - TimeSpan.FromSeconds(Time.realtimeSinceStartup);
            var rewrittenNames = new System.Collections.Generic.List<string>();
            foreach (var file in Directory.GetFiles(windowsPath, "*.bundle"))
            {
                var info = new FileInfo(file);
                if (info.LastWriteTime > processStart)
                {
                    rewrittenNames.Add($"{info.Name} len={info.Length} mtime={info.LastWriteTime:O}");
                }
            }
            if (rewrittenNames.Count > 0)
            {
                Debug.LogError($"Unity: CharacterScene.Load: {rewrittenNames.Count} bundle(s) rewritten while " +
                    $"this process was running (update over live player?): {string.Join("; ", rewrittenNames)}");
            }
            else
            {
                Debug.Log("Unity: CharacterScene.Load: no bundles rewritten since process start — " +
                    "corruption predates this session");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Unity: CharacterScene.Load: bundle rewrite scan failed: " + e.Message);
        }
    }
    /// <summary>
    /// Sets UNLOADING first, then waits for the Addressables unload and releases the handle on both
    /// outcomes. On success it starts Resources.UnloadUnusedAssets without waiting for it and
    /// forces a garbage collection.
    /// </summary>
    private async Task UnloadScene(SceneInstance sceneInstance)
    {
        Debug.Log("Unity: CharacterScene.UnloadScene " + SceneId);
        State = SceneState.UNLOADING;
        AsyncOperationHandle<SceneInstance> unloadSceneAsync =
            Addressables.UnloadSceneAsync(sceneInstance, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
        while(!unloadSceneAsync.IsDone)
        {
            await Task.Yield();
        }
        if (unloadSceneAsync.Status != AsyncOperationStatus.Succeeded)
        {
            Debug.LogError("Unity: CharacterScene.UnloadScene: couldn't unload scene with id: " + SceneId);
            unloadSceneAsync.Release();
            State = SceneState.UNLOADING_FAILED;
            return;
        }
        
        unloadSceneAsync.Release();
        State = SceneState.UNLOADED;

        Resources.UnloadUnusedAssets();
        GC.Collect();
    }
}
