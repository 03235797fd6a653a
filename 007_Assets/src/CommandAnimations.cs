/*
 * Serialized lists of baked animations and of command-to-animation data entries.
 */
using System.Collections.Generic;
using UnityEngine;

public class CommandAnimations : MonoBehaviour
{
    public List<BakedAnimation> animations = new();
    public List<AIAnimationData> commandToAnimation = new List<AIAnimationData>();
}
