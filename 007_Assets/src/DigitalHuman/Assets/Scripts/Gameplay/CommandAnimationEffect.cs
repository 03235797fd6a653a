/*
 * On each enable, plays the timeline and interrupts the scene character with a baked animation at
 * the command-animation buffer state. The timeline's stopped event deactivates the GameObject, so
 * enabling it again replays both.
 */
using UnityEngine;
using UnityEngine.Playables;

public class CommandAnimationEffect : MonoBehaviour
{
    public BakedAnimation bakedAnimation;

    public PlayableDirector timeline;

    private void Awake()
    {
        timeline.stopped += _ => gameObject.SetActive(false);
    }

    void OnEnable()
    {
        // Without a SceneLoop instance nothing plays, not even the timeline.
        if (SceneLoop.INSTANCE == null) return;
        
        var characterData = SceneLoop.INSTANCE.sceneData.characterData;
        
        timeline.Play();
        
        AICharacterController.InterruptAndPlay(characterData,
            AIAnimationData.Create(bakedAnimation),
            CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE);
    }
}
