/*
 * Drives one UI Button that either puts a clothing prefab on through the assigned MeshBinder or
 * clears a clothing slot through it. Start finds the ClothingItem on the prefab and hooks the
 * click handler; Update then recolors the button every frame from the wardrobe's current item for
 * the slot, so the highlight follows changes from any source, not only this button.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ClothingButton : MonoBehaviour
{
    public GameObject clothingPrefab;
    public MeshBinder targetMeshBinder;
    public bool isUnbindButton = false;
    public string slotTypeToUnbind;

    public Color activeColor = new Color(0.8f, 0.8f, 1f);
    public Color defaultColor = Color.white;
    
    private Button button;
    /// <summary>
    /// The ClothingItem on the prefab itself, not on a worn copy; it is the object passed to
    /// BindClothingItem.
    /// </summary>
    private ClothingItem clothingItem;
    private Image buttonImage;
    private GameObject lastActiveItem;

    void Start()
    {
        button = GetComponent<Button>();
        buttonImage = GetComponent<Image>();
        
        // If the prefab lacks a ClothingItem, Start returns before the listener is added, so
        // clicks do nothing and UpdateButtonState finds no slot type.
        if (!isUnbindButton && clothingPrefab != null)
        {
            clothingItem = clothingPrefab.GetComponent<ClothingItem>();
            if (clothingItem == null)
            {
                Debug.LogError($"На префабе {clothingPrefab.name} отсутствует компонент ClothingItem!");
                return;
            }
        }

        // The handler is removed again in OnDestroy.
        button.onClick.AddListener(OnButtonClick);
        
        // Initialize visual state
        if (targetMeshBinder != null && targetMeshBinder.wardrobe != null)
        {
            UpdateButtonState();
        }
        else
        {
            Debug.LogWarning($"MeshBinder или Wardrobe не инициализированы в кнопке {gameObject.name}");
        }
    }
    
    /// <summary>
    /// Polling every frame keeps the color right after changes made elsewhere, at the cost of a
    /// wardrobe lookup per frame.
    /// </summary>
    void Update()
    {
        // Обновляем состояние кнопки наряда
        UpdateButtonState();
    }
    
    private void UpdateButtonState()
    {
        // Защита от NullReferenceException
        if (buttonImage == null || targetMeshBinder == null)
        {
            return;
        }
        
        if (targetMeshBinder.wardrobe == null)
        {
            return;
        }
        
        // Получаем текущий слот одежды
        string slotType = isUnbindButton ? slotTypeToUnbind : (clothingItem != null ? clothingItem.clothingType : "");
        
        // Unbind buttons use slotTypeToUnbind and wear buttons use the item's clothingType; with
        // neither there is nothing to compare and the color is left as is.
        if (string.IsNullOrEmpty(slotType))
        {
            return;
        }
        
        // Получаем экземпляр одежды в текущем слоте
        GameObject currentItem = targetMeshBinder.wardrobe.GetCurrentItem(slotType);
        
        if (isUnbindButton)
        {
            // Кнопка отвязки подсвечивается, когда слот пуст
            buttonImage.color = currentItem == null ? activeColor : defaultColor;
            lastActiveItem = currentItem;
            return;
        }
        
        // Кнопка наряда подсвечивается, когда этот наряд надет
        bool isActive = false;
        
        // Проверяем, является ли текущий экземпляр одежды оригинальным префабом
        if (currentItem != null && clothingItem != null)
        {
            // The worn object is a separate instance, so it is matched through its
            // ClothingItem.originalPrefab; a worn item without that reference never highlights any
            // wear button.
            ClothingItem currentClothingItem = currentItem.GetComponent<ClothingItem>();
            if (currentClothingItem != null && currentClothingItem.originalPrefab != null)
            {
                // Сравниваем оригинальные префабы
                isActive = currentClothingItem.originalPrefab == clothingPrefab;
            }
        }
        
        // Обновляем цвет кнопки в зависимости от состояния
        if (buttonImage.color != (isActive ? activeColor : defaultColor))
        {
            // Assigned only when the value differs, so the Image is not rewritten every frame.
            buttonImage.color = isActive ? activeColor : defaultColor;
        }
        
        lastActiveItem = currentItem;
    }

    void OnButtonClick()
    {
        if (targetMeshBinder == null)
        {
            Debug.LogError("Не назначен целевой MeshBinder!");
            return;
        }

        if (isUnbindButton)
        {
            if (string.IsNullOrEmpty(slotTypeToUnbind))
            {
                Debug.LogError("Не указан тип слота для отключения!");
                return;
            }
            
            // The button is recolored right after the call instead of waiting for the next Update.
            targetMeshBinder.UnbindClothingSlot(slotTypeToUnbind);
        }
        else
        {
            if (clothingItem == null)
            {
                Debug.LogError("Не назначен префаб одежды!");
                return;
            }
            
            // Биндим одежду через MeshBinder
            targetMeshBinder.BindClothingItem(clothingItem);
        }
        
        // Обновляем состояние кнопки после нажатия
        UpdateButtonState();
    }
    
    void OnDestroy()
    {
        // button is still null if Start never ran, so no listener needs removing.
        if (button != null)
        {
            button.onClick.RemoveListener(OnButtonClick);
        }
    }
} 
