/*
 * A component that only stores a reference to a VirtualBoneDriver.
 */
using Unity.Mathematics;
using UnityEngine;

public class VirtualBoneDriverRef : MonoBehaviour
{
    public VirtualBoneDriver virtualBoneDriver;
}
