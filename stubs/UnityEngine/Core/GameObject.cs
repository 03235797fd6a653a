// Stand-in for UnityEngine: GameObject with a real component list, activation and life-cycle calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal bool dontDestroyOnLoad;
        Transform transformField;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            objectName = name;
            transformField = new Transform();
            transformField.ownerObject = this;
            components.Add(transformField);
            Player.gameObjects.Add(this);
            SceneManagement.SceneManager.OnGameObjectCreated(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public Transform transform => transformField;

        public GameObject gameObject => this;

        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneOf(this);

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformField; t != null; t = t.parentT)
                {
                    if (!t.ownerObject.activeSelfField)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal bool IsAsset => Player.assetRoot != null && transformField.IsChildOf(Player.assetRoot.transform);

        public void SetActive(bool value)
        {
            if (activeSelfField == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeSelfField = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                ChangeActivation(now);
            }
        }

        internal void ChangeActivation(bool active)
        {
            if (!activeSelfField && active)
            {
                return;
            }
            foreach (Component c in components.ToArray())
            {
                if (c.destroyed)
                {
                    continue;
                }
                if (active)
                {
                    c.StandInActivate();
                }
                else
                {
                    c.StandInDeactivate(true);
                }
            }
            foreach (Transform child in transformField.children.ToArray())
            {
                if (child.ownerObject.activeSelfField)
                {
                    child.ownerObject.ChangeActivation(active);
                }
            }
        }

        internal void DestroyHierarchy()
        {
            if (activeInHierarchy)
            {
                ChangeActivation(false);
            }
            DestroyComponents();
            transformField.parentT?.children.Remove(transformField);
            transformField.parentT = null;
        }

        void DestroyComponents()
        {
            foreach (Component c in components.ToArray())
            {
                c.StandInDestroy();
                c.destroyed = true;
            }
            foreach (Transform child in transformField.children.ToArray())
            {
                child.ownerObject.DestroyComponents();
            }
            destroyed = true;
            Player.gameObjects.Remove(this);
        }

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = transformField;
            replacement.ownerObject = this;
            replacement.parentT = old.parentT;
            replacement.children.AddRange(old.children);
            replacement.localPosition = old.localPosition;
            replacement.localRotation = old.localRotation;
            replacement.localScale = old.localScale;
            if (old.parentT != null)
            {
                old.parentT.children[old.parentT.children.IndexOf(old)] = replacement;
            }
            foreach (Transform child in old.children)
            {
                child.parentT = replacement;
            }
            components[0] = replacement;
            transformField = replacement;
            old.destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (transformField.GetType() != componentType)
                {
                    ReplaceTransform((Transform)Activator.CreateInstance(componentType, true));
                }
                return transformField;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        AddComponent(needed);
                    }
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.ownerObject = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.StandInActivate();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            GetComponents(results);
            return results.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            Collect(results, includeInactive, true);
            return results.Count > 0 ? results[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            Collect(results, includeInactive, false);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results, includeInactive, false);
        }

        void Collect<T>(List<T> results, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    results.Add(t);
                    if (first)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in transformField.children)
            {
                child.ownerObject.Collect(results, includeInactive, first);
                if (first && results.Count > 0)
                {
                    return;
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformField; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.ownerObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.ownerObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }
}
