/*
 * Component tying together the blend-shape gaze config and rig, the head-aim config, the runtime
 * blend-shape gaze state and an optional gaze target. BlendShapesGazeData holds each eye's target
 * and current gaze point, a look-at-camera flag and two end times.
 */
using System;
using UnityEngine;

public class GazeData : MonoBehaviour
{
    public BlendShapesGazeConfig blendShapesGazeConfig;
    public BlendShapesGaze blendShapesGaze;
    public HeadAimConfig headAimConfig;
    public BlendShapesGazeData blendShapesGazeData;
    public Transform gazeTarget;
    
    [Serializable]
    public class BlendShapesGazeData
    {
        public Vector3 rightTargetGazePos;
        public Vector3 leftTargetGazePos;
        public Vector3 rightCurrentGazePos;
        public Vector3 leftCurrentGazePos;
        public bool lookAtCamera;
        
        public float endLookAtCameraTime;
        public float endBreakTime;
        
        /// <summary>
        /// Sets the four gaze points and zeroes both end times; lookAtCamera keeps its default of
        /// false.
        /// </summary>
        public BlendShapesGazeData(Vector3 rightTargetGazePos, Vector3 leftTargetGazePos, Vector3 rightCurrentGazePos, Vector3 leftCurrentGazePos)
        {
            this.rightTargetGazePos = rightTargetGazePos;
            this.leftTargetGazePos = leftTargetGazePos;
            this.rightCurrentGazePos = rightCurrentGazePos;
            this.leftCurrentGazePos = leftCurrentGazePos;
            
            endLookAtCameraTime = 0;
            endBreakTime = 0;
        }
    }
}
