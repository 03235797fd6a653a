/*
 * Fires the configured Animator trigger when Space is pressed, then ignores further presses until
 * OnAnimationComplete clears the busy flag; the Animator is found once in Start among the
 * children.
 */
using UnityEngine;

public class CharacterAnimationController : MonoBehaviour
{
    [SerializeField] private string animationTriggerName = "Attack";
    private Animator animator;
    private bool isPlaying;

    void Start()
    {
        animator = GetComponentInChildren<Animator>();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space) && !isPlaying)
        {
            PlayAnimation();
        }
    }

    private void PlayAnimation()
    {
        animator.SetTrigger(animationTriggerName);
        isPlaying = true;
    }

    public void OnAnimationComplete()
    {
        isPlaying = false;
    }
}
