/*
 * Implements IEmotionEffectListener by playing the ParticleSystem cached from this GameObject in
 * Awake, and stopping it on Deactivate.
 */
using UnityEngine;

public class ParticleEffect : MonoBehaviour, IEmotionEffectListener
{
	ParticleSystem particleSystem;

	void Awake()
	{
		particleSystem = GetComponent<ParticleSystem>();
	}

	public void Activate()
	{
		particleSystem.Play();
	}

	public void Deactivate()
	{
		GetComponent<ParticleSystem>().Stop();
	}
}
