// Stand-in for Addressables: loads what the host registered with UnityEngine.StandIn.Assets (assets, and scenes as builders).
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly IResourceLocator[] s_Locators = { new RegisteredAssetsLocator() };

        public static ResourceManager ResourceManager { get; } = new ResourceManager();
        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }
        public static IEnumerable<IResourceLocator> ResourceLocators => s_Locators;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            AsyncOp op = new AsyncOp();
            string id = KeyOf(key);
            // As Unity's, the load completes on the frame loop, not within the call.
            System.Threading.SynchronizationContext.Current.Post(_ =>
            {
                if (id != null && Assets.TryGet(id, out object asset) && asset is TObject)
                {
                    op.Succeed(asset);
                }
                else
                {
                    op.Fail(new InvalidKeyException(id, typeof(TObject)));
                }
            }, null);
            return new AsyncOperationHandle<TObject>(op);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            AsyncOp op = new AsyncOp();
            string id = KeyOf(key);
            if (id == null || !Assets.TryGetScene(id, out Action<Scene> build, out int _))
            {
                op.Fail(new InvalidKeyException(id, typeof(SceneInstance)));
                return new AsyncOperationHandle<SceneInstance>(op);
            }
            AsyncOperation operation = SceneManager.LoadSceneAsync(id, build, -1, loadMode, out Scene scene);
            operation.allowSceneActivation = activateOnLoad;
            operation.priority = priority;
            SceneInstance instance = new SceneInstance { Scene = scene, m_Operation = operation, m_LoadOp = op };
            op.progress = () => operation.progress;
            op.onDestroy = () =>
            {
                if (instance.Scene.isLoaded)
                {
                    SceneManager.UnloadSceneAsync(instance.Scene);
                }
            };
            if (activateOnLoad)
            {
                operation.completed += _ => op.Succeed(instance);
            }
            else
            {
                operation.ready += () => op.Succeed(instance);
            }
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, UnloadSceneOptions unloadOptions, bool autoReleaseHandle = true)
        {
            AsyncOp op = new AsyncOp();
            AsyncOperation operation = SceneManager.UnloadSceneAsync(scene.Scene, unloadOptions);
            if (operation == null)
            {
                op.Fail(new Exception("Unable to unload scene " + scene.Scene.name));
                return new AsyncOperationHandle<SceneInstance>(op);
            }
            op.progress = () => operation.progress;
            operation.completed += _ =>
            {
                if (autoReleaseHandle && scene.m_LoadOp != null && scene.m_LoadOp.refCount > 0)
                {
                    scene.m_LoadOp.Release();
                }
                op.Succeed(scene);
            };
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            Release((AsyncOperationHandle)handle);
        }

        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid())
            {
                Debug.LogError("Addressables.Release was called on an invalid operation handle.");
                return;
            }
            handle.Release();
        }

        static string KeyOf(object key)
        {
            if (key is AssetReference reference)
            {
                key = reference.RuntimeKey;
            }
            return key?.ToString();
        }
    }
}
