/*
 * Maps string ids to Addressables prefab references and caches the component loaded for each id.
 * Fill registers references by position. LoadAsset returns the cached component, or loads the
 * prefab frame by frame and caches its TOutfit component. Every handle it uses is added to
 * operationHandles, including handles from failed or timed-out loads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class IdToAssetStorage
{
    public Dictionary<string, AssetReferenceGameObject> idToAssetRef = new Dictionary<string, AssetReferenceGameObject>();
    public Dictionary<string, IHasOutfitID> idToLoadedAsset = new Dictionary<string, IHasOutfitID>();
    public HashSet<AsyncOperationHandle<GameObject>> operationHandles = new ();

    
    /// <summary>
    /// Pairs ids[i] with assetReferences[i], so assetReferences needs at least as many entries as
    /// ids. A repeated id keeps the last reference.
    /// </summary>
    public static void Fill(IdToAssetStorage idToAssetStorage, List<AssetReferenceGameObject> assetReferences, List<string> ids)
    {
        for (int i = 0; i < ids.Count; i++)
        {
            idToAssetStorage.idToAssetRef[ids[i]] = assetReferences[i];
        }
    }

    /// <summary>
    /// Returns default when the id is unknown, the handle becomes invalid, loading times out, the
    /// load fails, or the prefab lacks the component.
    /// </summary>
    public static async Task<TOutfit> LoadAsset<TOutfit>(string id, IdToAssetStorage idToAssetStorage)
        where TOutfit : Object, IHasOutfitID
    {
        Debug.Log("Unity: LoadOutfit  : " + id);
        TOutfit outfit = default;
        if (!idToAssetStorage.idToLoadedAsset.TryGetValue(id, out IHasOutfitID loadedOutfit))
        {
            if (idToAssetStorage.idToAssetRef.TryGetValue(id, out AssetReferenceGameObject assetReference))
            {
                AsyncOperationHandle<GameObject> loadAssetAsyncHandle = GetHandle(assetReference);
                idToAssetStorage.operationHandles.Add(loadAssetAsyncHandle);
                float startLoadingTime = Time.realtimeSinceStartup;
                // Waits until the load completes, the handle is released elsewhere and becomes
                // invalid, or MAX_LOADING_TIME of real time passes.
                while (loadAssetAsyncHandle.IsValid() && !loadAssetAsyncHandle.IsDone &&
                       Time.realtimeSinceStartup - startLoadingTime < CharacterOutfitData.MAX_LOADING_TIME)
                {
                    await Task.Yield();
                }

                if (!loadAssetAsyncHandle.IsValid())
                {
                    Debug.Log("Unity: outfit loading was canceled");
                    return default;
                }

                if (Time.realtimeSinceStartup - startLoadingTime >= CharacterOutfitData.MAX_LOADING_TIME)
                {
                    Debug.Log("Unity: Outfit loading was canceled because it took too long");
                    return default;
                }

                if (loadAssetAsyncHandle.Status == AsyncOperationStatus.Succeeded)
                {
                    GameObject prefab = loadAssetAsyncHandle.Result;
                    outfit = prefab.GetComponent<TOutfit>();
                    // Only components that were found are cached, so a prefab without one is
                    // requested again on the next call.
                    if (outfit != null)
                    {
                        idToAssetStorage.idToLoadedAsset[id] = outfit;
                    }
                }
                else
                {
                    Debug.LogError("Unity: couldn't load outfit with id " + id);
                }
            }
            else
            {
                Debug.LogError("Unity: couldn't find assetReference for outfit with id " + id);
            }
        }
        else
        {
            // The cast throws if the entry cached under this id is a different IHasOutfitID type.
            outfit = (TOutfit) loadedOutfit;
        }

        return outfit;
    }

    /// <summary>
    /// When the reference already holds a valid handle, Acquire raises its reference count so this
    /// caller shares it and must release it separately. Otherwise a new load is started.
    /// </summary>
    private static AsyncOperationHandle<GameObject> GetHandle(AssetReference assetRef)
    {
        if (assetRef.OperationHandle.IsValid())
        {
            Addressables.ResourceManager.Acquire(assetRef.OperationHandle);
            return assetRef.OperationHandle.Convert<GameObject>();
        }

        return assetRef.LoadAssetAsync<GameObject>();
    }
}
