// Stand-in for Addressables: a scene loaded through Addressables, and the bundle resource type its locations name.
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        internal AsyncOperation m_Operation;
        internal AsyncOp m_LoadOp;

        public Scene Scene { get; internal set; }

        public AsyncOperation ActivateAsync()
        {
            m_Operation.allowSceneActivation = true;
            return m_Operation;
        }
    }

    public interface IAssetBundleResource
    {
    }
}
