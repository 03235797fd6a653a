// Stand-in for UnityEngine: a clip is as long as the curves set on it (the Animator reads its length; nothing is sampled).
using System;

namespace UnityEngine
{
    public class Motion : Object
    {
    }

    public class AnimationClip : Motion
    {
        public float length { get; private set; }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            Keyframe[] keys = curve.keys;
            length = keys.Length > 0 ? Mathf.Max(length, keys[keys.Length - 1].time) : length;
        }
    }
}
