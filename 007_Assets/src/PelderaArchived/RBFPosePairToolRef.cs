/*
 * MonoBehaviour that only holds a reference to an RBFPosePairsTool.
 */
using UnityEngine;

public class RBFPosePairToolRef : MonoBehaviour
{
    public RBFPosePairsTool tool;
}
