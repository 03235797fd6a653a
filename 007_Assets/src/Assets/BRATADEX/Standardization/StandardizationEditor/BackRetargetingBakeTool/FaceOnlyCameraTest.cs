/*
 * Unity adds a CinemachineCamera when this empty component is added.
 */
using Unity.Cinemachine;
using UnityEngine;

[RequireComponent(typeof(CinemachineCamera))]
public class FaceOnlyCameraTest : MonoBehaviour
{
}
