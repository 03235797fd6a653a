/*
 * Keeps exactly one of four panels visible and switches to the panel whose button was clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class PanelSwitcher : MonoBehaviour
{
    [SerializeField] private Button chinButton;
    [SerializeField] private Button noseButton;
    [SerializeField] private Button lipsButton;
    [SerializeField] private Button hairButton;
    [SerializeField] private GameObject chinPanel;
    [SerializeField] private GameObject nosePanel;
    [SerializeField] private GameObject lipsPanel;
    [SerializeField] private GameObject hairPanel;

    /// <summary>
    /// The chin panel starts as the only visible panel, and each button gets a lambda that passes
    /// its own panel.
    /// </summary>
    private void Awake()
    {
        chinButton.onClick.AddListener(() => SwitchPanel(chinPanel));
        noseButton.onClick.AddListener(() => SwitchPanel(nosePanel));
        lipsButton.onClick.AddListener(() => SwitchPanel(lipsPanel));
        hairButton.onClick.AddListener(() => SwitchPanel(hairPanel));

        chinPanel.SetActive(true);
        nosePanel.SetActive(false);
        lipsPanel.SetActive(false);
        hairPanel.SetActive(false);
    }

    /// <summary>
    /// The lambdas are not stored anywhere, so RemoveListener has nothing to match;
    /// RemoveAllListeners clears them instead.
    /// </summary>
    private void OnDestroy()
    {
        chinButton.onClick.RemoveAllListeners();
        noseButton.onClick.RemoveAllListeners();
        lipsButton.onClick.RemoveAllListeners();
        hairButton.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Hiding all four panels before showing the target leaves a single panel active, even when the
    /// target is already the visible one.
    /// </summary>
    private void SwitchPanel(GameObject targetPanel)
    {
        chinPanel.SetActive(false);
        nosePanel.SetActive(false);
        lipsPanel.SetActive(false);
        hairPanel.SetActive(false);

        targetPanel.SetActive(true);
    }
}
