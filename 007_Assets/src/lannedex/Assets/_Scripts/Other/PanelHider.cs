/*
 * Hides four panels and four buttons together when one button is clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class PanelHider : MonoBehaviour
{
    [SerializeField] private Button hideButton;
    [SerializeField] private GameObject panel1;
    [SerializeField] private GameObject panel2;
    [SerializeField] private GameObject panel3;
    [SerializeField] private GameObject panel4;
    [SerializeField] private Button button1;
    [SerializeField] private Button button2;
    [SerializeField] private Button button3;
    [SerializeField] private Button button4;

    /// <summary>
    /// Uses this GameObject's Button if none is assigned, so the component can sit directly on the
    /// hide button.
    /// </summary>
    private void Awake()
    {
        if (hideButton == null)
        {
            hideButton = GetComponent<Button>();
        }

        hideButton.onClick.AddListener(HidePanels);
    }

    private void OnDestroy()
    {
        hideButton.onClick.RemoveListener(HidePanels);
    }

    /// <summary>
    /// This method only deactivates: the four buttons' GameObjects are hidden along with the
    /// panels, and nothing in this class turns any of them back on.
    /// </summary>
    private void HidePanels()
    {
        panel1.SetActive(false);
        panel2.SetActive(false);
        panel3.SetActive(false);
        panel4.SetActive(false);
        button1.gameObject.SetActive(false);
        button2.gameObject.SetActive(false);
        button3.gameObject.SetActive(false);
        button4.gameObject.SetActive(false);
    }
}
