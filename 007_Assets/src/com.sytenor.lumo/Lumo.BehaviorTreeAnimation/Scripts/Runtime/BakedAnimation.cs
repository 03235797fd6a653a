/*
 * Asset storing a skeleton definition and raw float data for positions, rotations and blend-shape
 * weights.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BakedAnimation", menuName = "Lumo/BakedAnimation", order = 1)]
public class BakedAnimation : ScriptableObject
{
	public SkeletonDef skeletonDef;
	
	public TextAsset bakedPositions;
	public TextAsset bakedRotations;
	public TextAsset bakedBlendShapes;
}
