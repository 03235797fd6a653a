// Stand-in for UnityEngine: Component (lives on a GameObject, forwards the GetComponent family) and Behaviour (enabled).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject ownerObject;

        public GameObject gameObject => ownerObject;

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public Transform transform => ownerObject?.transform;

        internal virtual void StandInActivate()
        {
        }

        internal virtual void StandInDeactivate(bool objectInactive)
        {
        }

        internal virtual void StandInDestroy()
        {
        }

        public T GetComponent<T>() => ownerObject.GetComponent<T>();

        public Component GetComponent(Type type) => ownerObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => ownerObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => ownerObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => ownerObject.GetComponents(results);

        public T GetComponentInChildren<T>(bool includeInactive = false) => ownerObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => ownerObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => ownerObject.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => ownerObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>(bool includeInactive = false) => ownerObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                {
                    return;
                }
                enabledField = value;
                if (ownerObject != null && !destroyed && ownerObject.activeInHierarchy)
                {
                    if (value)
                    {
                        StandInActivate();
                    }
                    else
                    {
                        StandInDeactivate(false);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledField && ownerObject != null && ownerObject.activeInHierarchy;
    }
}
