/*
 * Shows one object from a list on a button click and hides all the others.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class ObjectActivator : MonoBehaviour
{
    [SerializeField] private Button activatorButton;
    [SerializeField] private List<GameObject> objectsToManage;
    [SerializeField] private int selectedIndex = 0;

    private void Awake()
    {
        // Uses this GameObject's own Button when none is assigned.
        if (activatorButton == null)
        {
            activatorButton = GetComponent<Button>();
        }

        activatorButton.onClick.AddListener(ActivateSelectedObject);
    }

    private void OnDestroy()
    {
        activatorButton.onClick.RemoveListener(ActivateSelectedObject);
    }

    /// <summary>
    /// For example, index 1 in a list of three shows only the second object, and an index outside
    /// the list hides every object.
    /// </summary>
    private void ActivateSelectedObject()
    {
        for (int i = 0; i < objectsToManage.Count; i++)
        {
            objectsToManage[i].SetActive(i == selectedIndex);
        }
    }
}
