/*
 * Asset pairing a baked animation with its audio clip and generation config.
 */
using UnityEngine;

public class BakedSpeech : ScriptableObject
{
	public BakedAnimation bakedAnimation;

	public AudioClip audioClip;

	public AnimationGenerationConfig config;
}
