/*
 * Fires an Animator trigger on a button click and ignores further clicks until the resulting
 * animation's length has passed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UIButtonAnimationController : MonoBehaviour
{
    private Animator animator;
    [SerializeField] private Button button;
    [SerializeField] private string animationTriggerName = "Attack";
    private bool isPlaying;

    void Start()
    {
        animator = GetComponent<Animator>();
        button.onClick.AddListener(PlayAnimation);
    }

    private void PlayAnimation()
    {
        if (!isPlaying)
        {
            animator.SetTrigger(animationTriggerName);
            isPlaying = true;

            StartCoroutine(ScheduleReset());
        }
    }

    /// <summary>
    /// Waits one frame so the Animator has acted on the trigger, and reads the next state's length
    /// if a transition is running.
    /// </summary>
    private IEnumerator ScheduleReset()
    {
        yield return null;
        AnimatorStateInfo stateInfo = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
        float animationLength = stateInfo.length;

        // The isPlaying flag clears after that many seconds.
        Invoke(nameof(ResetAnimationFlag), animationLength);
    }

    private void ResetAnimationFlag()
    {
        isPlaying = false;
    }
}
