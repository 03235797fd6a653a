// Stand-in for UnityEngine: base object with name, instance id, Unity's fake-null, Destroy, Instantiate and Find.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public partial class Object
    {
        static int lastInstanceId;

        internal int instanceId = NewInstanceId();
        internal string objectName = "";
        internal bool destroyed;

        internal static int NewInstanceId() => Interlocked.Increment(ref lastInstanceId);

        internal Object MemberwiseCopy() => (Object)MemberwiseClone();

        internal virtual void StandInCloned()
        {
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c && c.ownerObject != null ? c.ownerObject.objectName : objectName;
            set
            {
                if (this is Component c && c.ownerObject != null)
                {
                    c.ownerObject.objectName = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return Compare(this, other as Object);
        }

        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        static bool Compare(Object a, Object b)
        {
            bool aNull = !Alive(a);
            bool bNull = !Alive(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Compare(x, y);

        public static bool operator !=(Object x, Object y) => !Compare(x, y);

        public static implicit operator bool(Object exists) => Alive(exists);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (Alive(obj))
            {
                Player.pendingDestroys.Add((obj, Time.time + t));
            }
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!Alive(obj))
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    go.DestroyHierarchy();
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.StandInDestroy();
                    c.ownerObject?.components.Remove(c);
                    c.destroyed = true;
                    break;
                case ScriptableObject so:
                    Messages.Call(so, "OnDisable");
                    Messages.Call(so, "OnDestroy");
                    so.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
            {
                return;
            }
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.dontDestroyOnLoad = true;
            SceneManagement.SceneManager.MoveToDontDestroyOnLoad(go);
        }

        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (GameObject go in Player.gameObjects.ToArray())
            {
                if (go.destroyed || go.IsAsset || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy))
                {
                    continue;
                }
                if (go is T found)
                {
                    return found;
                }
                foreach (Component c in go.components)
                {
                    if (c is T t)
                    {
                        return t;
                    }
                }
            }
            return null;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (!Alive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<Object, Object>();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = Cloning.NewInstance(original);
                Cloning.CopyFields(original, copy, map);
                copy.objectName = original.objectName + "(Clone)";
                if (copy is ScriptableObject so)
                {
                    Messages.Call(so, "Awake");
                    Messages.Call(so, "OnEnable");
                }
                return copy;
            }
            GameObject root = Cloning.CloneHierarchy(source, map);
            root.objectName = source.objectName + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    Cloning.CopyFields(pair.Key, pair.Value, map);
                }
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, placed);
            }
            if (placed)
            {
                root.transform.SetPositionAndRotation(position, rotation);
            }
            root.SetActive(source.activeSelf);
            return map[original];
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }
}
