// Stand-in for Addressables: a catalog of keys; the one here lists what the host registered with UnityEngine.StandIn.Assets.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.StandIn;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    internal sealed class RegisteredAssetsLocator : IResourceLocator
    {
        public string LocatorId => "AddressablesMainContentCatalog";

        public IEnumerable<object> Keys
        {
            get
            {
                foreach (string key in Assets.Keys)
                {
                    yield return key;
                }
                foreach (string key in Assets.SceneKeys)
                {
                    yield return key;
                }
            }
        }

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            string id = key as string;
            if (id == null)
            {
                return false;
            }
            if (Assets.TryGet(id, out object asset) && asset != null && (type == null || type.IsInstanceOfType(asset)))
            {
                locations = new List<IResourceLocation> { new ResourceLocation(id, asset.GetType()) };
            }
            else if (Assets.TryGetScene(id, out Action<SceneManagement.Scene> _, out int _) && (type == null || type == typeof(SceneInstance)))
            {
                locations = new List<IResourceLocation> { new ResourceLocation(id, typeof(SceneInstance)) };
            }
            return locations != null;
        }
    }
}
