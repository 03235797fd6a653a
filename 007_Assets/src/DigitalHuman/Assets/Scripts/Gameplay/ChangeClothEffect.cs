/*
 * Invokes the onHide callback when OnHide is called, and deactivates its own GameObject on
 * OnAnimationFinished.
 */
using System;
using UnityEngine;

public class ChangeClothEffect : MonoBehaviour
{
    public Action onHide;

    public void OnHide()
    {
        onHide?.Invoke();
    }

    public void OnAnimationFinished()
    {
        gameObject.SetActive(false);
    }
}
