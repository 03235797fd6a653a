// Stand-in for UnityEngine: a clip is as long as the curves set on it and holds its events (the Animator reads its length
// and fires its events; nothing is sampled).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object
    {
    }

    public class AnimationClip : Motion
    {
        internal readonly List<AnimationEvent> eventList = new List<AnimationEvent>();

        public float length { get; private set; }

        public void AddEvent(AnimationEvent evt)
        {
            eventList.Add(evt);
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            Keyframe[] keys = curve.keys;
            length = keys.Length > 0 ? Mathf.Max(length, keys[keys.Length - 1].time) : length;
        }
    }
}
