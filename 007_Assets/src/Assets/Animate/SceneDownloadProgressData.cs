using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

public class SceneDownloadProgressData
{
    public readonly HashSet<string> sceneIds = new HashSet<string>();
    public string loadingSceneId;
    public AsyncOperationHandle<SceneInstance> loadingHandle;
}
