// Stand-in for UnityEngine: animator controller asset, its parameter definitions, its layers' state machines and their clips.
using System;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        // The clips its layers' states play, each once.
        public AnimationClip[] animationClips
        {
            get
            {
                var clips = new System.Collections.Generic.List<AnimationClip>();
                foreach (UnityEditor.Animations.AnimatorControllerLayer layer in GetLayers())
                {
                    foreach (UnityEditor.Animations.AnimatorState state in layer.stateMachine.states)
                    {
                        if (state.motion is AnimationClip clip && !clips.Contains(clip))
                        {
                            clips.Add(clip);
                        }
                    }
                }
                return clips.ToArray();
            }
        }

        internal virtual AnimatorControllerParameter[] GetParameters() => Array.Empty<AnimatorControllerParameter>();

        internal virtual UnityEditor.Animations.AnimatorControllerLayer[] GetLayers() => Array.Empty<UnityEditor.Animations.AnimatorControllerLayer>();
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }
}

namespace UnityEditor.Animations
{
    using System.Collections.Generic;
    using UnityEngine;

    public class AnimatorController : RuntimeAnimatorController
    {
        readonly List<AnimatorControllerParameter> list = new List<AnimatorControllerParameter>();
        readonly List<AnimatorControllerLayer> layerList = new List<AnimatorControllerLayer>();

        public AnimatorControllerParameter[] parameters
        {
            get => list.ToArray();
            set
            {
                list.Clear();
                list.AddRange(value);
            }
        }

        public AnimatorControllerLayer[] layers => layerList.ToArray();

        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            list.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        public void AddParameter(AnimatorControllerParameter parameter)
        {
            list.Add(parameter);
        }

        public void AddLayer(string name)
        {
            layerList.Add(new AnimatorControllerLayer { name = name, stateMachine = new AnimatorStateMachine { name = name } });
        }

        internal override AnimatorControllerParameter[] GetParameters() => parameters;

        internal override AnimatorControllerLayer[] GetLayers() => layers;
    }
}
