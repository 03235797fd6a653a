// Stand-in for UnityEngine: tracks loaded scenes and the GameObjects in them; loads run the builders the host registered.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public string name;
            public int buildIndex;
            public bool isLoaded;
        }

        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<int> s_Loaded = new List<int>();
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly ConditionalWeakTable<GameObject, StrongBox<int>> s_SceneOf = new ConditionalWeakTable<GameObject, StrongBox<int>>();
        static readonly List<KeyValuePair<AsyncOperation, Action>> s_Pending = new List<KeyValuePair<AsyncOperation, Action>>();
        static int s_NextHandle = 1;
        static int s_Active;
        static int s_Building;
        static int s_DontDestroy;
        static int s_PruneAt = 1024;
        static bool s_Started;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount
        {
            get
            {
                EnsureDefaultScene();
                return s_Loaded.Count;
            }
        }

        public static Scene GetActiveScene()
        {
            EnsureDefaultScene();
            return new Scene(s_Active);
        }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = DataOf(scene.handle);
            if (data == null || !data.isLoaded || scene.handle == s_DontDestroy)
            {
                return false;
            }
            EnsureDefaultScene();
            Scene previous = new Scene(s_Active);
            s_Active = scene.handle;
            if (previous != scene)
            {
                activeSceneChanged?.Invoke(previous, scene);
            }
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            EnsureDefaultScene();
            if (index < 0 || index >= s_Loaded.Count)
            {
                throw new ArgumentException("SceneManager.GetSceneAt: index out of range");
            }
            return new Scene(s_Loaded[index]);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (int handle in s_Loaded)
            {
                if (s_Scenes[handle].name == name)
                {
                    return new Scene(handle);
                }
            }
            return default;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid())
            {
                throw new ArgumentException("MoveGameObjectToScene: invalid GameObject or scene");
            }
            SetSceneOf(go, scene.handle);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!Assets.TryGetScene(sceneName, out Action<Scene> build, out int buildIndex))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered with UnityEngine.StandIn.Assets.RegisterScene.");
                return;
            }
            Scene scene = CreateScene(sceneName, buildIndex);
            BuildScene(scene, build, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!Assets.TryGetScene(sceneName, out Action<Scene> build, out int buildIndex))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered with UnityEngine.StandIn.Assets.RegisterScene.");
                return null;
            }
            return LoadSceneAsync(sceneName, build, buildIndex, mode, out Scene _);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName), UnloadSceneOptions.None);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            return UnloadSceneAsync(scene, UnloadSceneOptions.None);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            SceneData data = DataOf(scene.handle);
            if (data == null || scene.handle == s_DontDestroy || (data.isLoaded && s_Loaded.Count <= 1))
            {
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            Enqueue(operation, () => Unload(scene.handle));
            return operation;
        }

        internal static void Reset()
        {
            s_Scenes.Clear();
            s_Loaded.Clear();
            s_Objects.Clear();
            s_SceneOf.Clear();
            s_Pending.Clear();
            s_NextHandle = 1;
            s_Active = s_Building = s_DontDestroy = 0;
            s_Started = false;
        }

        internal static Scene CurrentBuildScene
        {
            get
            {
                if (s_Building != 0)
                {
                    return new Scene(s_Building);
                }
                return GetActiveScene();
            }
        }

        internal static void OnGameObjectCreated(GameObject go)
        {
            if (s_Objects.Count >= s_PruneAt)
            {
                s_Objects.RemoveAll(o => o == null);
                s_PruneAt = Math.Max(1024, s_Objects.Count * 2);
            }
            s_Objects.Add(go);
            SetSceneOf(go, CurrentBuildScene.handle);
        }

        internal static Scene SceneOf(GameObject go)
        {
            Transform parent = go.transform.parent;
            if (parent != null)
            {
                return SceneOf(go.transform.root.gameObject);
            }
            return s_SceneOf.TryGetValue(go, out StrongBox<int> box) ? new Scene(box.Value) : default;
        }

        internal static void OnAssetRegistered(GameObject go)
        {
            SetSceneOf(go, 0);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (s_DontDestroy == 0)
            {
                s_DontDestroy = s_NextHandle++;
                s_Scenes[s_DontDestroy] = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, isLoaded = true };
            }
            SetSceneOf(go, s_DontDestroy);
        }

        internal static SceneData DataOf(int handle)
        {
            return handle != 0 && s_Scenes.TryGetValue(handle, out SceneData data) ? data : null;
        }

        internal static void CollectRoots(int handle, List<GameObject> roots)
        {
            if (handle == 0)
            {
                return;
            }
            s_Objects.RemoveAll(o => o == null);
            foreach (GameObject go in s_Objects)
            {
                if (go.transform.parent == null && s_SceneOf.TryGetValue(go, out StrongBox<int> box) && box.Value == handle)
                {
                    roots.Add(go);
                }
            }
        }

        internal static AsyncOperation LoadSceneAsync(string name, Action<Scene> build, int buildIndex, LoadSceneMode mode, out Scene scene)
        {
            Scene created = CreateScene(name, buildIndex);
            scene = created;
            AsyncOperation operation = new AsyncOperation();
            Enqueue(operation, () => BuildScene(created, build, mode));
            return operation;
        }

        static void SetSceneOf(GameObject go, int handle)
        {
            s_SceneOf.AddOrUpdate(go, new StrongBox<int>(handle));
        }

        static void EnsureDefaultScene()
        {
            if (!s_Started)
            {
                s_Started = true;
                int handle = s_NextHandle++;
                s_Scenes[handle] = new SceneData { name = "", buildIndex = -1, isLoaded = true };
                s_Loaded.Add(handle);
                s_Active = handle;
            }
        }

        static Scene CreateScene(string name, int buildIndex)
        {
            int handle = s_NextHandle++;
            s_Scenes[handle] = new SceneData { name = name, buildIndex = buildIndex };
            return new Scene(handle);
        }

        static void BuildScene(Scene scene, Action<Scene> build, LoadSceneMode mode)
        {
            EnsureDefaultScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (int handle in s_Loaded.ToArray())
                {
                    Unload(handle);
                }
            }
            int previousBuilding = s_Building;
            s_Building = scene.handle;
            try
            {
                build?.Invoke(scene);
            }
            finally
            {
                s_Building = previousBuilding;
            }
            s_Scenes[scene.handle].isLoaded = true;
            s_Loaded.Add(scene.handle);
            if (mode == LoadSceneMode.Single || s_Active == 0)
            {
                SetActiveScene(scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(int handle)
        {
            SceneData data = DataOf(handle);
            if (data == null)
            {
                return;
            }
            List<GameObject> roots = new List<GameObject>();
            CollectRoots(handle, roots);
            foreach (GameObject root in roots)
            {
                Object.Destroy(root);
            }
            data.isLoaded = false;
            s_Loaded.Remove(handle);
            if (s_Active == handle)
            {
                s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : 0;
            }
            sceneUnloaded?.Invoke(new Scene(handle));
            s_Scenes.Remove(handle);
        }

        static void Enqueue(AsyncOperation operation, Action action)
        {
            Player.AfterUpdate -= RunPending;
            Player.AfterUpdate += RunPending;
            s_Pending.Add(new KeyValuePair<AsyncOperation, Action>(operation, action));
        }

        static void RunPending()
        {
            while (s_Pending.Count > 0)
            {
                KeyValuePair<AsyncOperation, Action> next = s_Pending[0];
                if (!next.Key.allowSceneActivation)
                {
                    next.Key.Hold();
                    return;
                }
                s_Pending.RemoveAt(0);
                next.Value();
                next.Key.Finish();
            }
        }
    }
}
