/*
 * Switches two objects between opposite active states on each button click, taking the starting
 * state from the first object.
 */
using UnityEngine;
using UnityEngine.UI;

public class ObjectToggler : MonoBehaviour
{
    [Header("Объекты для переключения")]
    [SerializeField] private GameObject firstObject;
    [SerializeField] private GameObject secondObject;
    
    [Header("Кнопка UI")]
    [SerializeField] private Button toggleButton;
    
    private bool isActive = true;
    
    private void Awake()
    {
        InitializeState();
    }
    
    private void Start()
    {
        if (toggleButton != null)
        {
            toggleButton.onClick.AddListener(ToggleObjects);
        }
        else
        {
            Debug.LogWarning("Кнопка не назначена в компоненте ObjectToggler!");
        }
    }
    
    /// <summary>
    /// Runs in Awake so isActive matches the first object before any click; the second object is
    /// not touched until the first toggle.
    /// </summary>
    private void InitializeState()
    {
        if (firstObject != null)
        {
            isActive = firstObject.activeSelf;
        }
    }
    
    /// <summary>
    /// For example, if the first object is active at start, isActive begins true; one click sets it
    /// false, which hides the first object and shows the second.
    /// </summary>
    public void ToggleObjects()
    {
        isActive = !isActive;
        
        if (firstObject != null)
        {
            firstObject.SetActive(isActive);
        }
        
        if (secondObject != null)
        {
            secondObject.SetActive(!isActive);
        }
    }
    
    private void OnDestroy()
    {
        if (toggleButton != null)
        {
            toggleButton.onClick.RemoveListener(ToggleObjects);
        }
    }
}
