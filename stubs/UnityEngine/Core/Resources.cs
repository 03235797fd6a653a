// Stand-in for UnityEngine: Resources returns the assets the host registered by path (StandIn.Assets.Register).
namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (!StandIn.Assets.TryGet(path, out object asset))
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
