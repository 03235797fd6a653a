/*
 * Asset type, added to the Create menu, bundling BVH text, blend-shape text and an audio clip.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "AnimationReviewBundleAsset", menuName = "AnimationReviewBundleAsset")]
public class AnimationReviewBundleAsset : ScriptableObject
{
    public TextAsset bvhAsset;
    public TextAsset blendShapeAsset;
    public AudioClip audioAsset;
}
