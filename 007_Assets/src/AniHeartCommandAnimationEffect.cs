/*
 * When enabled, and only if a SceneLoop instance exists, places the camera target on the
 * character's head bone (index 4 of the mapped target bones), moves the dolly track to the close
 * camera and starts the timeline.
 */
using UnityEngine;
using UnityEngine.Playables;

public class AniHeartCommandAnimationEffect : MonoBehaviour
{
    public PlayableDirector timeline;
    public Transform cameraTarget;
    public Transform dollyTrack;
    public Transform closeCamera;
    
    private void OnEnable()
    {
        if (SceneLoop.INSTANCE == null) return;

        Transform headBone = SceneLoop.INSTANCE.sceneData.characterData.animationData.bonesMapping.targetBones[4];
        cameraTarget.position = headBone.position;
        dollyTrack.position = closeCamera.position;
        timeline.Play();
    }
}
