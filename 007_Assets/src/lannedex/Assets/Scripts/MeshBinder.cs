using System.Collections.Generic;
using UnityEngine;
using System.Linq;

[RequireComponent(typeof(CharacterWardrobe))]
public class MeshBinder : MonoBehaviour
{
    public CharacterWardrobe wardrobe { get; private set; }
    /// <summary>
    /// Keyed by the item's clothingType. Each entry holds the original parent and local pose of
    /// every bone that was moved into the character skeleton.
    /// </summary>
    private Dictionary<string, ClothingItem.BoneData[]> storedBoneData = new Dictionary<string, ClothingItem.BoneData[]>();
    /// <summary>
    /// Only meshes in this set are destroyed on cleanup, so a source item's mesh assets are never
    /// destroyed here.
    /// </summary>
    private HashSet<Mesh> clonedMeshes = new HashSet<Mesh>();
    
    void Start()
    {
        // Assigned in Start; a BindClothingItem call before Start finds a null wardrobe and logs
        // an error.
        wardrobe = GetComponent<CharacterWardrobe>();
    }
    
    /// <summary>
    /// Проверяет, есть ли конфликт при замене одного предмета одежды другим
    /// </summary>
    private bool HasSlotConflict(ClothingItem newItem, ClothingItem activeMultiSlotItem)
    {
        // A missing item on either side counts as no conflict.
        if (newItem == null || activeMultiSlotItem == null)
            return false;
            
        // Проверяем пересечение типов слотов
        foreach (string slotType in newItem.clothingTypes)
        {
            if (activeMultiSlotItem.clothingTypes.Contains(slotType))
            {
                Debug.Log($"Обнаружен конфликт слотов: {slotType} занят мульти-слотовым предметом {activeMultiSlotItem.gameObject.name}");
                return true;
            }
        }
        
        return false;
    }
    
    public void BindClothingItem(ClothingItem item)
    {
        if (item == null || wardrobe == null)
        {
            Debug.LogError("Не назначен предмет одежды или гардероб!");
            return;
        }

        // Проверяем наличие всех слотов для нового предмета
        foreach (string slotType in item.clothingTypes)
        {
            // Every slot is checked before anything is cleared, so one unknown slot aborts without
            // touching the current outfit.
            if (!wardrobe.HasSlot(slotType))
            {
                Debug.LogError($"Слот для типа {slotType} не найден!");
                return;
            }
        }

        // Проверяем, есть ли активный мульти-слотовый предмет и конфликт с ним
        if (wardrobe.HasActiveMultiSlot())
        {
            // Получаем активный мульти-слотовый предмет
            var activeItem = wardrobe.GetActiveMultiSlotItem()?.GetComponent<ClothingItem>();
            
            // Проверяем конфликт слотов (наличие пересечения по типам слотов)
            bool hasConflict = HasSlotConflict(item, activeItem);
            
            // If the active multi-slot object has no ClothingItem, activeItem is null and this is
            // false, so the no-conflict branch runs.
            if (hasConflict)
            {
                Debug.Log($"Обработка конфликта слотов для предмета {item.gameObject.name}");
                
                // Если текущий предмет мульти-слотовый, сохраняем его данные перед заменой
                if (item.isMultiSlot)
                {
                    // The state is saved before the active item's slots are cleared below.
                    wardrobe.SaveMultiSlotState(item.gameObject, item.clothingTypes);
                }

                // Очищаем активный мульти-слотовый предмет
                if (activeItem != null)
                {
                    // Для каждого типа слота, занятого мульти-слотовым предметом, вызываем очистку
                    foreach (string multiSlotType in activeItem.clothingTypes)
                    {
                        // This clears every slot of the active item, not only the slots the new
                        // item shares with it.
                        CleanupClothingSlot(multiSlotType);
                    }
                }

                // Если новый предмет не мульти-слотовый, восстанавливаем базовый предмет для первого слота
                if (!item.isMultiSlot)
                {
                    // clothingTypes must be non-empty here; index 0 is treated as the main slot.
                    string mainSlotType = item.clothingTypes[0];
                    wardrobe.RestoreFromMultiSlot(mainSlotType);
                    // После создания базового предмета сразу выходим из метода
                    // т.к. код после этого блока будет выполняться независимо от наличия мульти-слотового предмета
                    CreateAndBindItem(item);
                    // Returning here keeps the shared CreateAndBindItem call at the end of the
                    // method from binding the item a second time.
                    return;
                }
            }
            else
            {
                Debug.Log($"Нет конфликта слотов, просто очищаем и привязываем новый предмет {item.gameObject.name}");
                
                // Если конфликта нет, но есть мульти-слотовый предмет, очищаем только затрагиваемые слоты
                foreach (string slotType in item.clothingTypes)
                {
                    CleanupClothingSlot(slotType);
                }
            }
        }
        else
        {
            // Нет активного мульти-слотового предмета, просто сохраняем состояние, если нужно
            if (item.isMultiSlot)
            {
                wardrobe.SaveMultiSlotState(item.gameObject, item.clothingTypes);
            }
            
            // Очищаем слоты, которые будут заняты новым предметом
            foreach (string slotType in item.clothingTypes)
            {
                CleanupClothingSlot(slotType);
            }
        }
        
        // Создаем и привязываем предмет
        CreateAndBindItem(item);
    }

    /// <summary>
    /// The new object is registered for every slot the item covers, so cleaning any one of those
    /// slots destroys the whole object.
    /// </summary>
    private void CreateAndBindItem(ClothingItem item)
    {
        GameObject boundObject = new GameObject($"BoundMesh_{item.clothingType}");
        boundObject.transform.SetParent(wardrobe.GetCharacterRoot());

        ClothingItem newClothingItem = boundObject.AddComponent<ClothingItem>();
        // ToArray copies the slot list, so later edits to the source item do not change the bound
        // copy.
        newClothingItem.clothingTypes = item.clothingTypes.ToArray();
        newClothingItem.originalPrefab = item.gameObject;

        SkinnedMeshRenderer[] sourceRenderers = item.GetMeshRenderers();
        if (sourceRenderers == null || sourceRenderers.Length == 0)
        {
            Debug.LogError($"Не найдены SkinnedMeshRenderer в предмете {item.gameObject.name}");
            return;
        }

        newClothingItem.meshRenderers = new SkinnedMeshRenderer[sourceRenderers.Length];

        for (int i = 0; i < sourceRenderers.Length; i++)
        {
            SkinnedMeshRenderer sourceRenderer = sourceRenderers[i];
            // A null source renderer leaves a null entry at the same index. The bone pass relies
            // on this index alignment with sourceRenderers.
            if (sourceRenderer == null) continue;

            GameObject meshObject = new GameObject($"MeshPart_{i}");
            meshObject.transform.SetParent(boundObject.transform);

            SkinnedMeshRenderer newMeshRenderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            // The mesh is cloned so that writing bindposes later changes only the copy, never the
            // shared asset.
            newMeshRenderer.sharedMesh = Object.Instantiate(sourceRenderer.sharedMesh);
            clonedMeshes.Add(newMeshRenderer.sharedMesh);
            // Reading .materials on the source gives instance copies of its materials rather than
            // the shared ones.
            newMeshRenderer.materials = sourceRenderer.materials;
            newClothingItem.meshRenderers[i] = newMeshRenderer;
        }

        Transform[] sourceBones = item.GetBones();
        Transform attachmentPoint = wardrobe.GetAttachmentPoint(item.clothingType);

        // Получаем все трансформы целевой модели
        Dictionary<string, Transform> targetBonesMap = new Dictionary<string, Transform>();
        // This includes attachmentPoint itself. When several transforms share a name, the first
        // one found is kept.
        foreach (Transform targetBone in attachmentPoint.GetComponentsInChildren<Transform>())
        {
            if (!targetBonesMap.ContainsKey(targetBone.name))
            {
                targetBonesMap.Add(targetBone.name, targetBone);
            }
        }

        // Обрабатываем кости одежды
        List<ClothingItem.BoneData> boneDataList = new List<ClothingItem.BoneData>();
        Dictionary<string, Transform> processedBones = new Dictionary<string, Transform>();

        foreach (Transform bone in sourceBones)
        {
            if (bone == null) continue;

            // A bone whose name already exists in the target skeleton is reused as it is. The
            // source bone is neither moved nor recorded.
            Transform targetBone;
            
            // Проверяем, есть ли кость с таким именем в целевой модели
            if (targetBonesMap.TryGetValue(bone.name, out targetBone))
            {
                // Если есть, используем её
            }
            else
            {
                // Ищем родительскую кость в целевой модели
                Transform currentParent = bone.parent;
                // This walks up the source hierarchy to the nearest ancestor whose name exists in
                // the target skeleton.
                Transform targetParent = null;

                while (currentParent != null)
                {
                    if (targetBonesMap.TryGetValue(currentParent.name, out Transform foundParent))
                    {
                        targetParent = foundParent;
                        break;
                    }
                    currentParent = currentParent.parent;
                }

                // Если родитель не найден, используем точку крепления
                if (targetParent == null)
                {
                    targetParent = attachmentPoint;
                }

                // Сохраняем оригинальное состояние только для новых костей
                ClothingItem.BoneData originalBoneData = new ClothingItem.BoneData
                {
                    bone = bone,
                    originalParent = bone.parent,
                    originalLocalPosition = bone.localPosition,
                    originalLocalRotation = bone.localRotation,
                    originalLocalScale = bone.localScale
                };

                // Перемещаем кость
                bone.SetParent(targetParent, true);
                // The snapshot above is taken before SetParent, so a restore returns the pre-move
                // local pose. SetParent with true keeps the world pose but changes the local
                // values.
                targetBone = bone;
                
                // Adding the moved bone lets its source children find it by name and stay parented
                // to it. A duplicate bone name makes this Add throw.
                targetBonesMap.Add(bone.name, bone);
                boneDataList.Add(originalBoneData);
            }

            // Source bone names must be unique, otherwise this Add throws.
            processedBones.Add(bone.name, targetBone);
        }

        // Назначаем кости для всех mesh частей
        foreach (SkinnedMeshRenderer meshRenderer in newClothingItem.meshRenderers)
        {
            if (meshRenderer == null) continue;

            // IndexOf maps the clone back to its source renderer through the index alignment set
            // up earlier.
            SkinnedMeshRenderer sourceRenderer = sourceRenderers[System.Array.IndexOf(newClothingItem.meshRenderers, meshRenderer)];
            Transform[] newBones = new Transform[sourceRenderer.bones.Length];

            for (int i = 0; i < sourceRenderer.bones.Length; i++)
            {
                Transform oldBone = sourceRenderer.bones[i];
                // Bones without a name match stay null in the new array.
                if (oldBone != null && processedBones.TryGetValue(oldBone.name, out Transform newBone))
                {
                    newBones[i] = newBone;
                }
            }

            meshRenderer.bones = newBones;
            meshRenderer.rootBone = attachmentPoint;

            // Копируем bindposes
            Matrix4x4[] bindposes = new Matrix4x4[sourceRenderer.sharedMesh.bindposes.Length];
            // Bindposes come from the source mesh so the clone deforms the same way against the
            // remapped bones.
            sourceRenderer.sharedMesh.bindposes.CopyTo(bindposes, 0);
            meshRenderer.sharedMesh.bindposes = bindposes;
        }

        // Сохраняем данные о костях
        if (boneDataList.Count > 0)
        {
            // This is stored only when bones were moved, and it replaces any earlier entry for the
            // same clothingType.
            storedBoneData[item.clothingType] = boneDataList.ToArray();
        }

        // Для каждого типа слота вызываем SetCurrentItem
        foreach (string slotType in item.clothingTypes)
        {
            wardrobe.SetCurrentItem(slotType, boundObject);
        }
    }

    /// <summary>
    /// Restores the bones recorded under this key, skipping any bone another entry still
    /// references. It then destroys the cloned meshes and the slot's current object.
    /// </summary>
    private void CleanupClothingSlot(string slotType)
    {
        if (storedBoneData.ContainsKey(slotType))
        {
            // Собираем уникальные кости для восстановления
            HashSet<Transform> uniqueBones = new HashSet<Transform>();
            // Bone data is keyed by clothingType, so a slot type with no matching key skips
            // straight to destroying the object.
            ClothingItem.BoneData[] boneData = storedBoneData[slotType];
            
            // Проходим по всем костям и проверяем, не используются ли они в других слотах
            for (int i = 0; i < boneData.Length; i++)
            {
                ClothingItem.BoneData data = boneData[i];
                if (data.bone != null)
                {
                    bool isUsedInOtherSlot = false;
                    
                    // Проверяем, используется ли эта кость в других слотах
                    foreach (var kvp in storedBoneData)
                    {
                        // A bone that another entry also references stays where it is; that entry
                        // restores it when it is cleaned.
                        if (kvp.Key != slotType)
                        {
                            if (kvp.Value.Any(b => b.bone == data.bone))
                            {
                                isUsedInOtherSlot = true;
                                break;
                            }
                        }
                    }
                    
                    // Если кость не используется в других слотах, добавляем в набор для восстановления
                    if (!isUsedInOtherSlot)
                    {
                        uniqueBones.Add(data.bone);
                    }
                }
            }

            // Восстанавливаем только те кости, которые не используются в других слотах
            foreach (Transform bone in uniqueBones)
            {
                if (bone != null)
                {
                    // If one bone appears twice in an entry, the first record wins.
                    ClothingItem.BoneData data = storedBoneData[slotType].First(b => b.bone == bone);
                    // A bone recorded without a parent keeps its current parent and pose.
                    if (data.originalParent != null)
                    {
                        // SetParent keeps the world pose by default; the saved local values below
                        // then overwrite it.
                        bone.SetParent(data.originalParent);
                        bone.localPosition = data.originalLocalPosition;
                        bone.localRotation = data.originalLocalRotation;
                        bone.localScale = data.originalLocalScale;
                    }
                }
            }

            storedBoneData.Remove(slotType);
        }

        GameObject currentItem = wardrobe.GetCurrentItem(slotType);
        if (currentItem != null)
        {
            foreach (SkinnedMeshRenderer smr in currentItem.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Remove succeeds only for meshes this binder cloned, so each clone is destroyed
                // at most once.
                if (smr.sharedMesh != null && clonedMeshes.Remove(smr.sharedMesh))
                {
                    DestroyImmediate(smr.sharedMesh);
                }
            }
            // A destroyed Unity object compares equal to null, so any reference to it kept for
            // another slot reads as null afterwards.
            DestroyImmediate(currentItem);
        }
    }

    /// <summary>
    /// Unbinding any slot of a multi-slot item clears all of that item's slots.
    /// </summary>
    public void UnbindClothingSlot(string slotType)
    {
        if (wardrobe == null || !wardrobe.HasSlot(slotType))
        {
            Debug.LogError($"Слот {slotType} не найден!");
            return;
        }

        // Если слот частью мультислотового предмета, восстанавливаем сохраненное состояние
        if (wardrobe.IsPartOfMultiSlot(slotType))
        {
            // Получаем все типы слотов, занятые мультислотовым предметом
            GameObject multiSlotItem = wardrobe.GetActiveMultiSlotItem();
            if (multiSlotItem != null)
            {
                ClothingItem itemComponent = multiSlotItem.GetComponent<ClothingItem>();
                if (itemComponent != null)
                {
                    // Очищаем данные о костях для всех слотов этого предмета
                    foreach (string multiSlotType in itemComponent.clothingTypes)
                    {
                        CleanupClothingSlot(multiSlotType);
                    }
                }
            }
            
            wardrobe.RestoreFromMultiSlot(null);
            return;
        }
        
        // Для обычного слота без мульти-слотового предмета
        CleanupClothingSlot(slotType);
    }

    void OnDestroy()
    {
        // При уничтожении компонента удаляем все предметы и восстанавливаем кости
        List<string> slotTypes = new List<string>(storedBoneData.Keys);
        // Iterates over a copy of the keys because CleanupClothingSlot removes entries from
        // storedBoneData. Only slots with stored bone data are cleaned here.
        foreach (string slotType in slotTypes)
        {
            CleanupClothingSlot(slotType);
        }
    }
}
