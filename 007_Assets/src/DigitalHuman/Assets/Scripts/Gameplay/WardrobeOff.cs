/*
 * Clears dressOn on the linked GoToWardrobeEffect each time this object is enabled.
 */
using UnityEngine;

public class WardrobeOff : MonoBehaviour
{
	public GoToWardrobeEffect effect;
	public void OnEnable()
	{
		effect.dressOn = false;
	}
}
