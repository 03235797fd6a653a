/*
 * Each frame, copies the capture manager's audio state into the current character's dance
 * settings: whether music is playing and, once detected, the BPM.
 */
using UnityEngine;

public class SpotifyDanceController : MonoBehaviour
{
    private MusicCaptureManager captureManager;
    private System.Func<CharacterData> getCharacter;

    public bool danceEnabled = true;

    public void Init(MusicCaptureManager captureManager, System.Func<CharacterData> getCharacter)
    {
        this.captureManager = captureManager;
        this.getCharacter = getCharacter;
    }

    void Update()
    {
        // Nothing happens until Init has supplied both dependencies. The character is fetched
        // through the delegate every frame.
        if (captureManager == null || getCharacter == null) return;
        var character = getCharacter();
        if (character == null) return;
        var dance = character.danceAnimations;
        if (dance == null) return;

        dance.musicPlaying = danceEnabled && captureManager.HasAudioActivity;

        // Without a fresh result, the last BPM stays on the dance data.
        if (captureManager.HasBpmResult)
        {
            dance.currentBpm = captureManager.CurrentBpm;
            dance.hasBpm = true;
        }
    }
}
