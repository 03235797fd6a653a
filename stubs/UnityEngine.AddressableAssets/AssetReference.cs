// Stand-in for Addressables: a serialized reference to an addressable asset by GUID.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        string m_AssetGUID;
        AsyncOperationHandle m_Operation;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid;
        }

        public virtual object RuntimeKey => m_AssetGUID ?? "";
        public virtual string AssetGUID => m_AssetGUID;
        public AsyncOperationHandle OperationHandle => m_Operation;

        public virtual bool RuntimeKeyIsValid()
        {
            return Guid.TryParse(RuntimeKey.ToString(), out Guid _);
        }

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (m_Operation.IsValid())
            {
                Debug.LogError("Attempting to load AssetReference that has already been loaded. Handle is exposed through getter OperationHandle");
                return default;
            }
            AsyncOperationHandle<TObject> handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = handle;
            return handle;
        }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid)
        {
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type)
            : base("Exception of type 'UnityEngine.AddressableAssets.InvalidKeyException' was thrown., Key=" + key + ", Type=" + type)
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }
}
