// Stand-in for UnityEditor.Animations: a controller layer's state machine, its states (motion, speed, behaviours) and
// their transitions with conditions (Unity's defaults: 0.25 s, no exit time).
using System.Collections.Generic;
using UnityEngine;

namespace UnityEditor.Animations
{
    public enum AnimatorConditionMode
    {
        If = 1,
        IfNot = 2,
        Greater = 3,
        Less = 4,
        Equals = 6,
        NotEqual = 7,
    }

    public struct AnimatorCondition
    {
        public AnimatorConditionMode mode;
        public string parameter;
        public float threshold;
    }

    public class AnimatorControllerLayer
    {
        public string name = "";
        public AnimatorStateMachine stateMachine;
    }

    public class AnimatorStateMachine : Object
    {
        internal readonly List<AnimatorState> states = new List<AnimatorState>();

        public AnimatorState defaultState { get; set; }

        // The first state added becomes the default state, as in Unity.
        public AnimatorState AddState(string name)
        {
            var state = new AnimatorState { name = name };
            states.Add(state);
            defaultState ??= state;
            return state;
        }
    }

    public class AnimatorState : Object
    {
        internal readonly List<AnimatorStateTransition> transitionList = new List<AnimatorStateTransition>();
        readonly List<StateMachineBehaviour> behaviourList = new List<StateMachineBehaviour>();

        public Motion motion { get; set; }
        public float speed { get; set; } = 1f;
        public string speedParameter { get; set; } = "";
        public bool speedParameterActive { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public StateMachineBehaviour[] behaviours => behaviourList.ToArray();

        public AnimatorStateTransition AddTransition(AnimatorState destinationState)
        {
            var transition = new AnimatorStateTransition { destinationState = destinationState };
            transitionList.Add(transition);
            return transition;
        }

        public T AddStateMachineBehaviour<T>() where T : StateMachineBehaviour
        {
            T behaviour = ScriptableObject.CreateInstance<T>();
            behaviourList.Add(behaviour);
            return behaviour;
        }
    }

    public class AnimatorStateTransition : Object
    {
        internal readonly List<AnimatorCondition> conditionList = new List<AnimatorCondition>();

        public AnimatorState destinationState { get; set; }
        public float duration { get; set; } = 0.25f;
        public bool hasFixedDuration { get; set; } = true;
        public bool hasExitTime { get; set; }
        public float exitTime { get; set; } = 0.75f;

        public void AddCondition(AnimatorConditionMode mode, float threshold, string parameter)
        {
            conditionList.Add(new AnimatorCondition { mode = mode, threshold = threshold, parameter = parameter });
        }
    }
}
