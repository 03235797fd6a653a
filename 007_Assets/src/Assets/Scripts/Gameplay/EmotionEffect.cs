/*
 * Forwards Activate and Deactivate to an IEmotionEffectListener on the same GameObject, which
 * Awake caches; when there is none, both calls do nothing.
 */
using UnityEngine;

public class EmotionEffect : MonoBehaviour
{
    public AIEmotionType emotionType;
    IEmotionEffectListener emotionEffectListener;

    void Awake()
    {
        emotionEffectListener = GetComponent<IEmotionEffectListener>();
    }

    public void Activate()
    {
        emotionEffectListener?.Activate();
    }

    public void Deactivate()
    {
        emotionEffectListener?.Deactivate();
    }
}
