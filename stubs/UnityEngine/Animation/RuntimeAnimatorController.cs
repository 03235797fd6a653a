// Stand-in for UnityEngine: animator controller asset and its parameter definitions.
using System;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal virtual AnimatorControllerParameter[] GetParameters() => Array.Empty<AnimatorControllerParameter>();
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

        public AnimatorControllerParameter[] parameters
        {
            get => list.ToArray();
            set
            {
                list.Clear();
                list.AddRange(value);
            }
        }

        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            list.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        internal override AnimatorControllerParameter[] GetParameters() => parameters;
    }
}
