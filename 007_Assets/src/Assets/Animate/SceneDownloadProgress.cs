public static class SceneDownloadProgress
{
    public static void RegisterScenes(SceneDownloadProgressData data, CharactersBuildConfig charactersBuildConfig)
    {
        data.sceneIds.Clear();
        foreach (CharactersBuildConfig.SceneBuildData sceneBuildData in charactersBuildConfig.scenes)
        {
            if (!string.IsNullOrEmpty(sceneBuildData.id))
            {
                data.sceneIds.Add(sceneBuildData.id);
            }
        }
    }

    /// <summary>0..1 byte progress of the scene's download while it loads, -1 when unknown.</summary>
    public static float Get(SceneDownloadProgressData data, string sceneId)
    {
        if (data == null || string.IsNullOrEmpty(sceneId) || !data.sceneIds.Contains(sceneId))
        {
            return -1f;
        }

        if (sceneId != data.loadingSceneId || !data.loadingHandle.IsValid())
        {
            return -1f;
        }

        return data.loadingHandle.GetDownloadStatus().Percent;
    }
}
