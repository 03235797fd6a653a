// Stand-in for UnityEngine: the parameters and per-layer states one animator controller instance holds; each update a
// layer with a state machine takes the first transition whose conditions hold, calls its states' behaviours and fires
// the events its playing states' clips passed.
using System.Collections.Generic;
using UnityEditor.Animations;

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
            public AnimatorStateMachine machine;
            public string name;
            public AnimatorState currentState;
            public AnimatorState nextState;
        }

        internal readonly RuntimeAnimatorController controller;
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, AnimatorControllerParameterType> types = new Dictionary<int, AnimatorControllerParameterType>();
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
                types[p.nameHash] = p.type;
            }
            AnimatorControllerLayer[] controllerLayers = controller != null ? controller.GetLayers() : System.Array.Empty<AnimatorControllerLayer>();
            for (int i = 0; i < controllerLayers.Length; i++)
            {
                Layer l = GetLayer(i);
                l.machine = controllerLayers[i].stateMachine;
                l.name = controllerLayers[i].name;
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

        internal void Update(float deltaTime, float speed, Animator animator)
        {
            float dt = deltaTime * speed;
            for (int i = 0; i < layers.Count; i++)
            {
                Layer l = layers[i];
                AnimatorState entered = null;
                if (l.machine != null && l.currentState == null && l.machine.defaultState != null)
                {
                    entered = l.currentState = l.machine.defaultState;
                    l.current = Info(l, entered);
                    l.inTransition = false;
                    Call(entered, b => b.OnStateEnter(animator, l.current, i));
                }
                float from = l.current.m_NormalizedTime;
                l.current.m_NormalizedTime += dt * StateSpeed(l.currentState) / l.current.m_Length;
                FireEvents(animator, l.currentState, from, l.current.m_NormalizedTime);
                if (l.inTransition)
                {
                    from = l.next.m_NormalizedTime;
                    l.next.m_NormalizedTime += dt * StateSpeed(l.nextState) / l.next.m_Length;
                    FireEvents(animator, l.nextState, from, l.next.m_NormalizedTime);
                    l.transitionTime += dt;
                    if (l.transitionTime >= l.transitionDuration)
                    {
                        EndTransition(l, i, animator);
                    }
                }
                AnimatorStateTransition t = l.currentState != null && !l.inTransition && entered == null ? Next(l) : null;
                if (t != null)
                {
                    foreach (AnimatorCondition c in t.conditionList)
                    {
                        if (Type(c.parameter) == AnimatorControllerParameterType.Trigger)
                        {
                            bools[Animator.StringToHash(c.parameter)] = false;
                        }
                    }
                    entered = l.nextState = t.destinationState;
                    l.next = Info(l, entered);
                    l.transitionDuration = t.hasFixedDuration ? t.duration : t.duration * l.current.m_Length;
                    l.transitionTime = 0f;
                    l.inTransition = true;
                    Call(entered, b => b.OnStateEnter(animator, l.next, i));
                    if (l.transitionDuration <= 0f)
                    {
                        EndTransition(l, i, animator);
                    }
                }
                // OnStateUpdate: every frame but a state's first (and its last, when it has left)
                Call(l.currentState != entered ? l.currentState : null, b => b.OnStateUpdate(animator, l.current, i));
                Call(l.inTransition && l.nextState != entered ? l.nextState : null, b => b.OnStateUpdate(animator, l.next, i));
            }
        }

        // The transition ends: the next state becomes the current one, and the state left gets OnStateExit.
        static void EndTransition(Layer l, int layer, Animator animator)
        {
            AnimatorStateInfo left = l.current;
            AnimatorState leftState = l.currentState;
            l.current = l.next;
            l.currentState = l.nextState;
            l.next = default;
            l.nextState = null;
            l.inTransition = false;
            Call(leftState, b => b.OnStateExit(animator, left, layer));
        }

        // The events of the state's clip whose time it passed from normalized time `from` to `to` (each loop's, and the start
        // of a state not yet played), sent to the scripts of the Animator's GameObject.
        static void FireEvents(Animator animator, AnimatorState state, float from, float to)
        {
            if (!(state?.motion is AnimationClip clip) || to <= from)
            {
                return;
            }
            float length = clip.length > 0f ? clip.length : 1f;
            foreach (AnimationEvent e in clip.eventList.ToArray())
            {
                float time = e.time / length;
                for (int loop = System.Math.Max(0, (int)Mathf.Floor(from - time)); loop + time <= to; loop++)
                {
                    if (loop + time > from || from <= 0f)
                    {
                        StandIn.Messages.Send(animator.gameObject, e);
                    }
                }
            }
        }

        static void Call(AnimatorState state, System.Action<StateMachineBehaviour> callback)
        {
            foreach (StateMachineBehaviour b in state != null ? state.behaviours : System.Array.Empty<StateMachineBehaviour>())
            {
                callback(b);
            }
        }

        // The first of the current state's transitions that can be taken.
        AnimatorStateTransition Next(Layer l)
        {
            foreach (AnimatorStateTransition t in l.currentState.transitionList)
            {
                if (CanTake(t, l))
                {
                    return t;
                }
            }
            return null;
        }

        bool CanTake(AnimatorStateTransition t, Layer l)
        {
            if (t.hasExitTime ? l.current.m_NormalizedTime < t.exitTime : t.conditionList.Count == 0)
            {
                return false;
            }
            foreach (AnimatorCondition c in t.conditionList)
            {
                int id = Animator.StringToHash(c.parameter);
                float value = Type(c.parameter) == AnimatorControllerParameterType.Float ? GetFloat(id) : GetInteger(id);
                bool holds = c.mode switch
                {
                    AnimatorConditionMode.If => GetBool(id),
                    AnimatorConditionMode.IfNot => !GetBool(id),
                    AnimatorConditionMode.Greater => value > c.threshold,
                    AnimatorConditionMode.Less => value < c.threshold,
                    AnimatorConditionMode.Equals => GetInteger(id) == (int)c.threshold,
                    _ => GetInteger(id) != (int)c.threshold,
                };
                if (!holds)
                {
                    return false;
                }
            }
            return true;
        }

        AnimatorControllerParameterType Type(string parameter) =>
            types.TryGetValue(Animator.StringToHash(parameter), out AnimatorControllerParameterType type) ? type : 0;

        float StateSpeed(AnimatorState state)
        {
            if (state == null)
            {
                return 1f;
            }
            return state.speed * (state.speedParameterActive ? GetFloat(Animator.StringToHash(state.speedParameter)) : 1f);
        }

        static AnimatorStateInfo Info(Layer l, AnimatorState state)
        {
            float length = state.motion is AnimationClip clip && clip.length > 0f ? clip.length : 1f;
            return new AnimatorStateInfo
            {
                m_FullPath = Animator.StringToHash(l.name + "." + state.name),
                m_Name = state.nameHash,
                m_Length = length,
                m_Loop = true,
            };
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
