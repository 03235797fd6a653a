/*
 * Keeps a lookup of clothing slots by type, holding each slot's attachment point and the object
 * worn there. When one item covers several slots, SaveMultiSlotState records, for each covered
 * slot, the ClothingItem on the prefab that the worn object came from. RestoreFromMultiSlot later
 * binds those prefabs again through the MeshBinder on the same object. The slot map and MeshBinder
 * are set up in Awake, so the lookup methods depend on Awake having run. Only one multi-slot state
 * is held at a time: saving again replaces it, and a restore clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterWardrobe : MonoBehaviour
{
    /// <summary>
    /// Slot entry edited in the inspector; slotType is the key for every lookup, and SetCurrentItem
    /// writes currentItem.
    /// </summary>
    [System.Serializable]
    public class ClothingSlot
    {
        public string slotType;
        public Transform attachmentPoint;
        public GameObject currentItem;
    }

    /// <summary>
    /// State for the active multi-slot item; savedPrefabs maps each covered slot type to the
    /// prefab-side ClothingItem to bind on restore. Unity does not serialize the Dictionary, so it
    /// exists only at runtime.
    /// </summary>
    [System.Serializable]
    public class MultiSlotState
    {
        public GameObject multiSlotItem;
        public Dictionary<string, ClothingItem> savedPrefabs = new Dictionary<string, ClothingItem>();
    }

    /// <summary>
    /// Copied into slotMap in Awake, so slots added to this list later are not found by the
    /// lookups.
    /// </summary>
    public List<ClothingSlot> clothingSlots = new List<ClothingSlot>();
    public Transform characterRoot;

    // Словарь для быстрого доступа к слотам по типу
    private Dictionary<string, ClothingSlot> slotMap;
    
    // Текущее состояние мульти-слота, если он активен
    private MultiSlotState currentMultiSlotState;
    
    // Ссылка на MeshBinder для переодевания
    private MeshBinder meshBinder;

    private void Awake()
    {
        // If two entries share a slotType, the later one in the list overwrites the earlier; a
        // null slotType throws here.
        slotMap = new Dictionary<string, ClothingSlot>();
        foreach (var slot in clothingSlots)
        {
            slotMap[slot.slotType] = slot;
        }
        // May be null when the object has no MeshBinder, and then RestoreFromMultiSlot returns
        // without doing anything.
        meshBinder = GetComponent<MeshBinder>();
    }

    public bool HasSlot(string slotType)
    {
        return slotMap.ContainsKey(slotType);
    }

    public Transform GetAttachmentPoint(string slotType)
    {
        return slotMap.ContainsKey(slotType) ? slotMap[slotType].attachmentPoint : null;
    }

    /// <summary>
    /// An unknown slot type is ignored, not added.
    /// </summary>
    public void SetCurrentItem(string slotType, GameObject item)
    {
        if (slotMap.ContainsKey(slotType))
        {
            slotMap[slotType].currentItem = item;
        }
    }

    public GameObject GetCurrentItem(string slotType)
    {
        return slotMap.ContainsKey(slotType) ? slotMap[slotType].currentItem : null;
    }

    public Transform GetCharacterRoot()
    {
        return characterRoot;
    }
    
    // Проверяет, является ли слот частью активного мульти-слота
    public bool IsPartOfMultiSlot(string slotType)
    {
        // Only slots whose original prefab was actually saved count, so a covered slot that was
        // empty returns false.
        return currentMultiSlotState != null && currentMultiSlotState.savedPrefabs.ContainsKey(slotType);
    }
    
    // Сохраняет текущее состояние слотов, перекрытых мульти-слотом
    public void SaveMultiSlotState(GameObject multiSlotItem, string[] affectedSlots)
    {
        // Replaces any earlier state without restoring it, so items saved by a previous call are
        // lost.
        Debug.Log($"Сохраняем состояние мульти-слота. Затронутые слоты: {string.Join(", ", affectedSlots)}");
        
        // Создаем новое состояние мульти-слота
        currentMultiSlotState = new MultiSlotState
        {
            multiSlotItem = multiSlotItem
        };
        
        // Сохраняем состояние каждого затронутого слота
        foreach (string slotType in affectedSlots)
        {
            Debug.Log($"Обрабатываем слот: {slotType}");
            // A slot that is unknown or empty, or whose item lacks a ClothingItem with an
            // originalPrefab, is logged and left out of savedPrefabs, so it is not restored later.
            if (slotMap.ContainsKey(slotType))
            {
                GameObject currentItem = slotMap[slotType].currentItem;
                Debug.Log($"Текущий предмет в слоте {slotType}: {(currentItem != null ? currentItem.name : "null")}");
                
                if (currentItem != null)
                {
                    var clothingItem = currentItem.GetComponent<ClothingItem>();
                    Debug.Log($"ClothingItem компонент: {(clothingItem != null ? "найден" : "не найден")}");
                    
                    if (clothingItem != null && clothingItem.originalPrefab != null)
                    {
                        Debug.Log($"Оригинальный префаб: {clothingItem.originalPrefab.name}");
                        // Stores the prefab's ClothingItem, not the worn instance. For example, a
                        // shirt instance in slot Torso saves its shirt prefab's ClothingItem under
                        // Torso.
                        var originalClothingItem = clothingItem.originalPrefab.GetComponent<ClothingItem>();
                        if (originalClothingItem != null)
                        {
                            currentMultiSlotState.savedPrefabs[slotType] = originalClothingItem;
                            Debug.Log($"Сохранён предмет для слота {slotType}: {originalClothingItem.gameObject.name}");
                        }
                        else
                        {
                            Debug.LogWarning($"Не найден ClothingItem на префабе для слота {slotType}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Нет ссылки на оригинальный префаб в слоте {slotType}");
                    }
                }
            }
            else
            {
                Debug.LogWarning($"Слот {slotType} не найден в словаре слотов");
            }
        }
        
        Debug.Log($"Всего сохранено предметов: {currentMultiSlotState.savedPrefabs.Count}");
        
        // Логируем все сохраненные предметы
        foreach (var saved in currentMultiSlotState.savedPrefabs)
        {
            Debug.Log($"Сохранённый предмет: слот {saved.Key} = {saved.Value.gameObject.name}");
        }
    }
    
    // Восстанавливает предметы из сохраненного состояния
    public void RestoreFromMultiSlot(string excludeSlotType = null)
    {
        // With no saved state or no MeshBinder, nothing is restored and the saved state is kept.
        if (currentMultiSlotState == null || meshBinder == null)
        {
            Debug.LogWarning("Не удалось восстановить: состояние или meshBinder равны null");
            return;
        }

        Debug.Log($"Начинаем восстановление. Исключаемый слот: {excludeSlotType}");
        Debug.Log($"Количество сохранённых предметов: {currentMultiSlotState.savedPrefabs.Count}");
        
        // Логируем все предметы для восстановления
        foreach (var saved in currentMultiSlotState.savedPrefabs)
        {
            Debug.Log($"Проверяем слот {saved.Key}: предмет {saved.Value?.gameObject.name ?? "null"}");
        }

        // The entries are copied and the state is cleared before binding. While binding,
        // HasActiveMultiSlot and IsPartOfMultiSlot report no active multi-slot, and the loop reads
        // only its own copy.
        var savedStates = new Dictionary<string, ClothingItem>(currentMultiSlotState.savedPrefabs);
        currentMultiSlotState = null; // Очищаем состояние до восстановления

        // Восстанавливаем предметы в каждом слоте, кроме исключённого
        foreach (var savedState in savedStates)
        {
            Debug.Log($"Обработка слота {savedState.Key}");
            
            // Пропускаем исключённый слот
            if (savedState.Key == excludeSlotType)
            {
                Debug.Log($"Пропускаем слот {savedState.Key} (исключён)");
                continue;
            }

            // Unity's overloaded null check is also true for a saved component whose object has
            // since been destroyed.
            if (savedState.Value != null)
            {
                Debug.Log($"Восстанавливаем предмет для слота {savedState.Key}: {savedState.Value.gameObject.name}");
                meshBinder.BindClothingItem(savedState.Value);
            }
            else
            {
                Debug.LogWarning($"Предмет для восстановления в слоте {savedState.Key} равен null");
            }
        }
    }
    
    /// <summary>
    /// True from SaveMultiSlotState until a RestoreFromMultiSlot call that finds a MeshBinder.
    /// </summary>
    public bool HasActiveMultiSlot()
    {
        return currentMultiSlotState != null;
    }
    
    public GameObject GetActiveMultiSlotItem()
    {
        // Null when no multi-slot is active.
        return currentMultiSlotState?.multiSlotItem;
    }
}
