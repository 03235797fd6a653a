/*
 * Stops or restarts the scene character's animation graph. isPaused makes each call a no-op when
 * the feed is already in that state, so repeated Pause or Resume calls touch the graph once.
 */
using UnityEngine;

public class AnimationFeed : MonoBehaviour
{
    public bool isPaused;

    public void Pause()
    {
        if (isPaused)
        {
            return;
        }

        isPaused = true;
        
        var graph = SceneLoop.INSTANCE.sceneData.characterData.animationData.graph;
        graph.Stop();
    }

    public void Resume()
    {
        if (!isPaused)
        {
            return;
        }

        isPaused = false;
        var graph = SceneLoop.INSTANCE.sceneData.characterData.animationData.graph;
        graph.Play();
    }
}
