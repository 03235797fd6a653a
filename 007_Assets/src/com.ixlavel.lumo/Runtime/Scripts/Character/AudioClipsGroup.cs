/*
 * Plays its clips one after another, forever, on the attached AudioSource. It waits each clip's
 * length before moving to the next. While the list is empty it checks again every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioClipsGroup : MonoBehaviour
{
    public List<AudioClip> audioClips = new List<AudioClip>(); // List of our audio clips
    private AudioSource audioSource;

    public void Start()
    {
        audioSource = GetComponent<AudioSource>();
        StartCoroutine(PlayAudioSequentially());
    }

    private IEnumerator PlayAudioSequentially()
    {
        while (true) // Loop indefinitely
        {
            if (audioClips.Count == 0)
            {
                yield return null;
                continue;
            }
            // Adding or removing clips while a pass is running makes this enumerator throw on its
            // next step.
            foreach (AudioClip clip in audioClips)
            {
                audioSource.clip = clip;
                audioSource.Play();
                // WaitForSeconds uses scaled time, so Time.timeScale stretches or shrinks the gap
                // between clips.
                yield return new WaitForSeconds(clip.length);
            }
        }
    }

}
