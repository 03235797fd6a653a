// On or under the SceneLoader: told when the start scene and the character scenes load or unload.
public interface ISceneLoaderListener
{
    void OnStartSceneInited();
    void OnSceneLoaded(string id, SceneData sceneData);
    void OnSceneLoadingFailed(string id, string errorMessage);
    void OnSceneUnloaded(string id);
}
