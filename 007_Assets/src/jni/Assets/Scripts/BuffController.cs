/*
 * Drives the Animator integer State: 0 reset, 1 buff, 2 debuff, 3 blink.
 */
using UnityEngine;

public class BuffController : MonoBehaviour
{
    private static readonly int STATE = Animator.StringToHash("State");

    public Animator animator;

    public void SetBuffState(int stateIndex)
    {
        // Indexes outside 0..3 fall back to 0 instead of setting an unknown state.
        if (stateIndex < 0 || stateIndex > 3)
        {
            Reset();
            return;
        }
        animator.SetInteger(STATE, stateIndex);
    }

    public void Buff()
    {
        animator.SetInteger(STATE, 1);
    }

    public void Debuff()
    {
        animator.SetInteger(STATE, 2);
    }

    public void Blink()
    {
        animator.SetInteger(STATE, 3);
    }

    public void Reset()
    {
        animator.SetInteger(STATE, 0);
    }
}
