/*
 * Component requiring GazeData that holds gaze distances, with eyesHandleDistance limited to
 * 0.1–10 in the Inspector.
 */
using UnityEngine;

[RequireComponent(typeof(GazeData))]
public class GazeEditor : MonoBehaviour
{
	public Vector3 gazePos;
	[Range(0.1f, 10)] public float eyesHandleDistance = 0.3f;

	public float gazeDistance = 4;
	public float pupilDistance = 0.1f;
	public float pivotDistanceFromPupil = 0.2f;
}
