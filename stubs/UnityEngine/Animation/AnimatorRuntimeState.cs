// Stand-in for UnityEngine: the parameters and per-layer states one animator controller instance holds.
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class AnimatorRuntimeState
    {
        internal sealed class Layer
        {
            public float weight;
            public AnimatorStateInfo current;
            public AnimatorStateInfo next;
            public bool inTransition;
            public float transitionDuration;
            public float transitionTime;
        }

        internal readonly RuntimeAnimatorController controller;
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly List<Layer> layers = new List<Layer>();

        internal AnimatorRuntimeState(RuntimeAnimatorController controller)
        {
            this.controller = controller;
            Reset();
        }

        internal AnimatorControllerParameter[] parameters => controller != null ? controller.GetParameters() : System.Array.Empty<AnimatorControllerParameter>();

        internal void Reset()
        {
            floats.Clear();
            ints.Clear();
            bools.Clear();
            layers.Clear();
            GetLayer(0);
            foreach (AnimatorControllerParameter p in parameters)
            {
                floats[p.nameHash] = p.defaultFloat;
                ints[p.nameHash] = p.defaultInt;
                bools[p.nameHash] = p.defaultBool;
            }
        }

        internal float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        internal void SetFloat(int id, float value) => floats[id] = value;
        internal int GetInteger(int id) => ints.TryGetValue(id, out int v) ? v : 0;
        internal void SetInteger(int id, int value) => ints[id] = value;
        internal bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        internal void SetBool(int id, bool value) => bools[id] = value;

        internal Layer GetLayer(int index)
        {
            while (layers.Count <= index)
            {
                layers.Add(new Layer
                {
                    weight = layers.Count == 0 ? 1f : 0f,
                    current = new AnimatorStateInfo { m_Length = 1f, m_Loop = true },
                });
            }
            return layers[index];
        }

        static AnimatorStateInfo MakeState(string stateName, int layer, float normalizedTime)
        {
            int dot = stateName.LastIndexOf('.');
            string shortName = dot >= 0 ? stateName.Substring(dot + 1) : stateName;
            string fullPath = dot >= 0 ? stateName : (layer == 0 ? "Base Layer" : "Layer " + layer) + "." + stateName;
            return new AnimatorStateInfo
            {
                m_FullPath = Animator.StringToHash(fullPath),
                m_Name = Animator.StringToHash(shortName),
                m_NormalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime,
                m_Length = 1f,
                m_Loop = true,
            };
        }

        internal void Play(string stateName, int layer, float normalizedTime)
        {
            layer = System.Math.Max(layer, 0);
            Layer l = GetLayer(layer);
            l.current = MakeState(stateName, layer, normalizedTime);
            l.inTransition = false;
        }

        internal void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset)
        {
            layer = System.Math.Max(layer, 0);
            Layer l = GetLayer(layer);
            l.next = MakeState(stateName, layer, normalizedTimeOffset);
            l.transitionDuration = normalizedTransitionDuration * l.current.m_Length;
            l.transitionTime = 0f;
            l.inTransition = true;
        }

        internal void Update(float deltaTime, float speed)
        {
            float dt = deltaTime * speed;
            foreach (Layer l in layers)
            {
                l.current.m_NormalizedTime += dt / l.current.m_Length;
                if (!l.inTransition)
                {
                    continue;
                }
                l.next.m_NormalizedTime += dt / l.next.m_Length;
                l.transitionTime += dt;
                if (l.transitionTime >= l.transitionDuration)
                {
                    l.current = l.next;
                    l.next = default;
                    l.inTransition = false;
                }
            }
        }

        internal AnimatorTransitionInfo GetTransition(int layer)
        {
            Layer l = GetLayer(layer);
            if (!l.inTransition)
            {
                return default;
            }
            return new AnimatorTransitionInfo
            {
                m_Duration = l.transitionDuration,
                m_NormalizedTime = l.transitionDuration > 0f ? l.transitionTime / l.transitionDuration : 1f,
            };
        }
    }
}
