/*
 * Clicking the activator button shows four target buttons and a panel; nothing here hides them
 * again.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonActivator : MonoBehaviour
{
    [SerializeField] private Button activatorButton;
    [SerializeField] private Button targetButton;
    [SerializeField] private Button targetButton2;
    [SerializeField] private Button targetButton3;
    [SerializeField] private Button targetButton4;
    [SerializeField] private GameObject targetPanel;

    private void Awake()
    {
        // Uses the Button on this object if none is assigned; OnDestroy removes the same listener.
        if (activatorButton == null) activatorButton = GetComponent<Button>();
        activatorButton.onClick.AddListener(ActivateTargets);
    }

    private void OnDestroy()
    {
        activatorButton.onClick.RemoveListener(ActivateTargets);
    }

    /// <summary>
    /// All five targets must be assigned, since they are enabled in order and a missing one stops
    /// those after it.
    /// </summary>
    private void ActivateTargets()
    {
        targetButton.gameObject.SetActive(true);
        targetButton2.gameObject.SetActive(true);
        targetButton3.gameObject.SetActive(true);
        targetButton4.gameObject.SetActive(true);
        targetPanel.SetActive(true);
    }
}
