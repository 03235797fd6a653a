// Stand-in for UnityEngine: Resources returns the assets the host registered by path (StandIn.Player.RegisterResource).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!assets.TryGetValue(path, out Object asset))
            {
                return null;
            }
            return asset as T ?? (asset as GameObject)?.GetComponent<T>();
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Finish();
            return operation;
        }
    }
}
