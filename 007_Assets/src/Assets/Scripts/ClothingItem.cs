using UnityEngine;
using System.Collections.Generic;

public class ClothingItem : MonoBehaviour
{
    public string[] clothingTypes; // Для обратной совместимости, если понадобится

    public SkinnedMeshRenderer[] meshRenderers; // Список мешей для копирования
    public Transform[] bones; // Список костей для копирования
    
    [HideInInspector]
    public GameObject originalPrefab; // Ссылка на исходный префаб (если нужно клонировать)

    /// <summary>
    /// True only with two or more types; a null, empty or one-element array counts as single-slot.
    /// </summary>
    public bool isMultiSlot => clothingTypes != null && clothingTypes.Length > 1;

    public string clothingType // Геттер/сеттер для обратной совместимости
    {
        get 
        { 
            if (clothingTypes == null || clothingTypes.Length == 0) return "";
            return clothingTypes[0]; 
        }
        set 
        {
            if (clothingTypes == null || clothingTypes.Length == 0)
            {
                // With no types yet this creates a one-element array; otherwise only slot 0 is
                // overwritten and any further slots keep their values.
                clothingTypes = new string[] { value };
            }
            else
            {
                clothingTypes[0] = value;
            }
        }
    }
    
    // Вызывается при старте, чтобы найти все компоненты, если они не были назначены вручную
    void Awake()
    {
        InitializeIfNeeded();
    }

    // Альтернативная инициализация, если Awake не сработал (например, объект отключен)
    void Start()
    {
        InitializeIfNeeded();
    }

    /// <summary>
    /// Called from Awake, Start and every public getter. Repeat calls are harmless because steps 1
    /// and 2 only fill arrays that are still null or empty, but the step 3 log fires on every call.
    /// </summary>
    private void InitializeIfNeeded()
    {
        // 1. Если мешей нет в списке, ищем их
        if (meshRenderers == null || meshRenderers.Length == 0)
        {
            // GetComponentsInChildren returns an empty array rather than null, so the loop below
            // can iterate it without a null check.
            meshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        }

        // 2. Если костей нет в списке, собираем их
        if (bones == null || bones.Length == 0)
        {
            // Используем словарь по имени для уникальных костей
            var boneSet = new Dictionary<string, Transform>();
            foreach (var mr in meshRenderers)
            {
                if (mr != null && mr.bones != null)
                {
                    foreach (var bone in mr.bones)
                    {
                        // Bones are deduplicated by name and the first one seen wins. Two
                        // different transforms with the same name collapse to one, and the
                        // resulting order need not match any renderer's bones array.
                        if (bone != null && !boneSet.ContainsKey(bone.name))
                        {
                            boneSet.Add(bone.name, bone);
                        }
                    }
                }
            }
            
            // With no renderers or no bones this leaves an empty array, so the search runs again
            // on the next call.
            bones = new Transform[boneSet.Count];
            boneSet.Values.CopyTo(bones, 0);
        }

        // 3. Валидация (осторожнее с логами в runtime)
        if (!gameObject.name.StartsWith("BoundMesh_")) 
        {
            if (clothingTypes == null || clothingTypes.Length == 0)
            {
                Debug.LogError("Не указаны типы одежды для " + gameObject.name + "!");
            }
        }
    }
    
    // Метод для получения данных о костях
    public BoneData[] GetBonesData()
    {
        // Если кости не найдены, пытаемся найти их (на случай если Awake не вызван)
        InitializeIfNeeded();
        
        if (bones == null) 
        {
             Debug.LogWarning("Кости не инициализированы для " + gameObject.name);
             return new BoneData[0];
        }

        // A null entry leaves a default BoneData (bone == null) at the same index, so indices stay
        // aligned with bones.
        var boneData = new BoneData[bones.Length];
        
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] != null)
            {
                boneData[i] = new BoneData
                {
                    bone = bones[i],
                    originalParent = bones[i].parent,
                    originalLocalPosition = bones[i].localPosition,
                    originalLocalRotation = bones[i].localRotation,
                    originalLocalScale = bones[i].localScale,
                    originalPath = GetBonePath(bones[i])
                };
            }
        }
        
        return boneData;
    }

    /// <summary>
    /// The path is relative to this object, which itself is excluded. Example: this = Root, bone
    /// Root/Hips/Spine gives "Hips/Spine". A bone outside this hierarchy gets a path up to the
    /// scene root.
    /// </summary>
    private string GetBonePath(Transform bone)
    {
        if (bone == null) return "";
        string path = bone.name;
        Transform parent = bone;
        
        while (parent.parent != null && parent.parent != transform)
        {
            parent = parent.parent;
            path = parent.name + "/" + path;
        }
        
        return path;
    }
    
    // Структура для хранения данных о костях
    public struct BoneData
    {
        public Transform bone;
        public Transform originalParent;
        public Vector3 originalLocalPosition;
        public Quaternion originalLocalRotation;
        public Vector3 originalLocalScale;
        public string originalPath;
    }

    // Метод для получения всех мешей в объекте (для совместимости)
    public SkinnedMeshRenderer[] GetMeshRenderers()
    {
        InitializeIfNeeded();
        return meshRenderers;
    }
    
    // Метод для получения всех костей (для совместимости)
    public Transform[] GetBones()
    {
        InitializeIfNeeded();
        return bones;
    }
}
