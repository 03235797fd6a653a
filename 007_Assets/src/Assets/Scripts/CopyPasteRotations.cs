/*
 * Inspector tool that snapshots and restores a hierarchy's pose. Ticking copy records the local
 * rotation and position of this object and every descendant, and ticking paste writes them back.
 * Each flag clears itself, so each action runs once per tick.
 */
using System.Collections.Generic;
using UnityEngine;

public class CopyPasteRotations : MonoBehaviour
{
    public bool copy;
    public bool paste;

    public List<Quaternion> quaternions;
    public List<Vector3> offsets;

    public void Update()
    {
        if (copy)
        {
            copy = false;
            var transforms = GetComponentsInChildren<Transform>();
            quaternions = new List<Quaternion>();
            offsets = new List<Vector3>();
            for (var index = 0; index < transforms.Length; index++)
            {
                var transform = transforms[index];
                quaternions.Add(transform.localRotation);
                offsets.Add(transform.localPosition);
                    
                    
                Debug.Log($"{index} {transform.name}");
            }
        }

        if (paste)
        {
            paste = false;
            var transforms = GetComponentsInChildren<Transform>();
            // Values are matched by index in GetComponentsInChildren order. The hierarchy must
            // therefore keep its copied order and have no more transforms than were recorded.
            for (var index = 0; index < transforms.Length; index++)
            {
                var transform = transforms[index];
                transform.localRotation = quaternions[index];
                transform.localPosition = offsets[index];
                    
                Debug.Log($"{index} {transform.name}");
            }
        }
    }
}
