/*
 * Per-character configuration and runtime state for the static AnimatorStatesController. It holds
 * the inspector lists of bool params and state entries, the NearCenter thresholds, and the
 * lookups, sets and flags that the controller fills and updates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimatorStatesData : MonoBehaviour
{
    [Serializable]
    public class AnimatorBoolParam
    {
        /// <summary>
        /// Logical id used by the controller and by state entries.
        /// </summary>
        public string id;
        /// <summary>
        /// Animator parameter name; Init hashes it and checks it against the controller.
        /// </summary>
        public string boolParamName;
        public bool autoResetIfStateNotReached;
        /// <summary>
        /// State whose playing keeps the param true when its auto-reset check runs.
        /// </summary>
        public string stateId;
    }

    [Serializable]
    public class AnimatorStateEntry
    {
        /// <summary>
        /// Matches the stateId set on AnimatorStateNotifier behaviours.
        /// </summary>
        public string id;
        public bool overrideAIAnimation;
        public bool overrideAIFaceAnimation;
        public bool resetBoolParamOnExit;
        /// <summary>
        /// Bool param id cleared when this state exits, if resetBoolParamOnExit is set.
        /// </summary>
        public string boolParamId;
        public bool canLookAtCamera = true;
    }

    public const string DANCE_SPEED_PARAM_NAME = "DanceSpeed";
    public const string NEAR_CENTER_PARAM_NAME = "NearCenter";
    public static string LISTENING_ID = "listening";
    public static string SPEAKING_ID = "speaking";
    public static string IDLE_ID = "idle";

    public static readonly int DANCE_SPEED_PARAM_HASH = Animator.StringToHash(DANCE_SPEED_PARAM_NAME);
    public static readonly int NEAR_CENTER_PARAM_HASH = Animator.StringToHash(NEAR_CENTER_PARAM_NAME);

    public Animator animator;

    public List<AnimatorBoolParam> animatorBoolParams = new();
    public List<AnimatorStateEntry> animatorStateEntries = new();

    [Space]
    [Range(0f, 1f)]
    public float aiFaceLivelinessDuringEmotion = 0.3f;

    [Space]
    public float nearCenterDistance = 0.4f;
    public float nearCenterMaxRotationDegrees = 25f;
    public float nearCenterMaxWaitSeconds = 2.5f;

    /// <summary>
    /// Filled by AnimatorStatesController.Init; empty until it runs.
    /// </summary>
    public readonly Dictionary<string, int> boolParamIdToHash = new();
    public readonly Dictionary<string, AnimatorBoolParam> boolParamIdToParam = new();
    public readonly Dictionary<string, AnimatorStateEntry> stateIdToState = new();
    public readonly HashSet<string> currentPlayingAIOverrideStates = new();
    public readonly HashSet<string> currentPlayingAIFaceOverrideStates = new();
    public readonly HashSet<string> currentPlayingStates = new();

    public readonly HashSet<string> requestedBoolParams = new();
    /// <summary>
    /// Time.frameCount of each request, which starts its three-frame grace period.
    /// </summary>
    public readonly Dictionary<string, int> requestedBoolParamFrames = new();

    /// <summary>
    /// Scratch list for the ids removed after each requested-param check.
    /// </summary>
    public readonly List<string> checkedRequestedBoolParams = new();

    public readonly HashSet<string> activeBoolParams = new();

    public bool hasNearCenterParam;

    public Vector3 currentHipsPositionXZ;
    public Vector3 idleAnchorXZ;
    public Quaternion currentHipsRotation = Quaternion.identity;
    public Quaternion idleAnchorRotation = Quaternion.identity;
    public bool idleAnchorCaptured;

    public bool nearCenter;
    public bool isSpeaking;
    public bool activeParamsChanged;
    
    /// <summary>
    /// Raised during the frame; UpdateData copies it into activeParamsChanged and clears it.
    /// </summary>
    public bool internalActiveParamsChanged;
    public bool currentStatesChanged;
    public bool internalCurrentStatesChanged;

    public bool canLookAtCamera;

    /// <summary>
    /// Time.time when a far switch was requested; a negative value means none is pending.
    /// </summary>
    public float farSwitchRequestTime = -1f;
}
