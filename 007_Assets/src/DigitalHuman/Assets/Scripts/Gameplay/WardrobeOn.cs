/*
 * Sets dressOn on the linked GoToWardrobeEffect each time this object is enabled.
 */
using UnityEngine;

public class WardrobeOn : MonoBehaviour
{
	public GoToWardrobeEffect effect;
	public void OnEnable()
	{
		effect.dressOn = true;
	}
}
