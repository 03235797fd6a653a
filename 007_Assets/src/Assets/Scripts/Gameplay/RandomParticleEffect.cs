/*
 * Implements IEmotionEffectListener by playing one randomly picked particle system from the list
 * on Activate, and stopping that same system on Deactivate.
 */
using System.Collections.Generic;
using UnityEngine;

public class RandomParticleEffect : MonoBehaviour, IEmotionEffectListener
{
    public List<ParticleSystem> particleSystems = new List<ParticleSystem>();
    private int currentIndex;

    public void Activate()
    {
        if (particleSystems.Count == 0) return;
        // The integer overload of Random.Range excludes its upper bound, so with 3 systems the
        // index is 0, 1 or 2.
        currentIndex = Random.Range(0, particleSystems.Count);
        particleSystems[currentIndex].Play();
    }

    public void Deactivate()
    {
        if (currentIndex < particleSystems.Count)
            particleSystems[currentIndex].Stop();
    }
}
