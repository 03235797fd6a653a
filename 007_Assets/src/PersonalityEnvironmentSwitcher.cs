using System.Collections.Generic;
using UnityEngine;

// On the character: shows the environment of the personality set in personalityIndex and hides the others.
public class PersonalityEnvironmentSwitcher : MonoBehaviour
{
    public int personalityIndex;
    public List<GameObject> environments = new List<GameObject>();

    private int activeIndex = -1;

    private void Update()
    {
        if (personalityIndex == activeIndex)
        {
            return;
        }

        activeIndex = personalityIndex;
        for (int i = 0; i < environments.Count; i++)
        {
            if (environments[i] != null)
            {
                environments[i].SetActive(i == activeIndex);
            }
        }
    }
}
