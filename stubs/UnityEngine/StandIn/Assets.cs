// Stand-in for UnityEngine: the assets and scenes the host example registers by key, found by Resources, Addressables and SceneManager.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Assets
    {
        static readonly Dictionary<string, object> s_Assets = new Dictionary<string, object>();
        static readonly List<string> s_SceneKeys = new List<string>();
        static readonly Dictionary<string, Action<Scene>> s_Scenes = new Dictionary<string, Action<Scene>>();

        public static void Register(string key, object asset)
        {
            s_Assets[key] = asset;
            if (asset is GameObject go)
            {
                SceneManager.OnAssetRegistered(go);
            }
            else if (asset is Component component)
            {
                SceneManager.OnAssetRegistered(component.gameObject);
            }
        }

        public static void RegisterScene(string key, Action<Scene> build)
        {
            if (!s_Scenes.ContainsKey(key))
            {
                s_SceneKeys.Add(key);
            }
            s_Scenes[key] = build;
        }

        internal static void Reset()
        {
            s_Assets.Clear();
            s_SceneKeys.Clear();
            s_Scenes.Clear();
        }

        internal static IEnumerable<string> Keys => s_Assets.Keys;
        internal static IEnumerable<string> SceneKeys => s_SceneKeys;

        internal static bool TryGet(string key, out object asset)
        {
            return s_Assets.TryGetValue(key, out asset);
        }

        internal static bool TryGetScene(string key, out Action<Scene> build, out int buildIndex)
        {
            buildIndex = s_SceneKeys.IndexOf(key);
            return s_Scenes.TryGetValue(key, out build);
        }

        internal static string SceneKeyAt(int buildIndex)
        {
            return buildIndex >= 0 && buildIndex < s_SceneKeys.Count ? s_SceneKeys[buildIndex] : null;
        }
    }
}
