/*
 * Retargets the SkinnedMeshRenderers of a clothing object onto another skeleton by replacing each
 * renderer's bone array and root bone with Transforms found by name under the target hierarchy.
 * MapBones runs the whole job: it rebuilds the custom name map, caches every target Transform and
 * every source bone with its ancestors, optionally creates target bones that cannot be matched,
 * then resolves each bone through FindMatchingBone (custom map, exact name, created bone, fuzzy
 * match). The four private caches are shared by these methods and hold meaningful data only after
 * the set-up at the start of MapBones or AddMissingBones. Fuzzy matches are written into both the
 * runtime dictionary and the serialized mapping list, so later lookups and later runs reuse them.
 * The other context-menu commands build a mapped copy, list the target bones, or report mismatches
 * without remapping anything.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using System.Text.RegularExpressions;

/// <summary>
/// With ExecuteInEditMode, Start also runs when the object loads in the editor, so applyOnStart can
/// remap bones without entering Play mode.
/// </summary>
[ExecuteInEditMode]
public class ClothingBoneMapper : MonoBehaviour
{
    [Tooltip("Clothing prefab containing SkinnedMeshRenderer components")]
    public GameObject clothingPrefab;
    
    [Tooltip("Target skeleton prefab to attach clothing to")]
    public GameObject targetSkeleton;
    
    [Tooltip("Apply mapping automatically on start")]
    public bool applyOnStart = false;
    
    [Tooltip("Enable debug output")]
    public bool debugMode = false;
    
    [Tooltip("Enable advanced bone search, including fuzzy matching")]
    public bool enableFuzzyBoneMatching = true;
    
    /// <summary>
    /// Compared with &gt;= against CalculateSimilarity scores; values above 0.9 reject every pair
    /// where one simplified name contains the other, equal names included, because those pairs
    /// score exactly 0.9.
    /// </summary>
    [Tooltip("Minimum match threshold for fuzzy search (0-1)")]
    [Range(0.1f, 1.0f)]
    public float fuzzyMatchThreshold = 0.7f;
    
    /// <summary>
    /// Only MapBones reads this flag; AddMissingBones creates bones whatever its value.
    /// </summary>
    [Tooltip("Create missing bones in target skeleton")]
    public bool createMissingBones = true;
    
    /// <summary>
    /// Source name to target name; FindFuzzyBoneMatch appends an entry for every new fuzzy or
    /// case-insensitive match, so this list grows across runs and reloads those matches as ordinary
    /// mappings.
    /// </summary>
    [Tooltip("Manual bone name mappings for different naming conventions")]
    public List<BoneMapping> customBoneMappings = new List<BoneMapping>();
    
    [System.Serializable]
    public class BoneMapping
    {
        public string sourceBoneName;
        public string targetBoneName;
    }
    
    // Карта соответствия необходима для пользовательских переименований костей
    private Dictionary<string, string> customBoneMap = new Dictionary<string, string>();
    
    /// <summary>
    /// Every Transform under targetSkeleton, the root included, keyed by name; after
    /// CreateMissingBones it also holds the created bones.
    /// </summary>
    private Dictionary<string, Transform> targetBoneCache = new Dictionary<string, Transform>();
    /// <summary>
    /// Bones referenced by the renderers plus all of their ancestors, keyed by name; the first
    /// Transform seen for a name is kept.
    /// </summary>
    private Dictionary<string, Transform> sourceBoneCache = new Dictionary<string, Transform>();
    /// <summary>
    /// Names already warned about, so a bone shared by several renderers is reported once per
    /// MapBones run.
    /// </summary>
    private List<string> notFoundBones = new List<string>();
    /// <summary>
    /// Transforms made by CreateBone, keyed by source bone name; a second CreateBone call for the
    /// same name replaces the entry.
    /// </summary>
    private Dictionary<string, Transform> createdBones = new Dictionary<string, Transform>();

    private void Start()
    {
        if (applyOnStart)
        {
            MapBones();
        }
    }
    
    /// <summary>
    /// Returns early with an error when either reference is missing or the clothing has no
    /// SkinnedMeshRenderer; otherwise it edits the renderers in place and, with createMissingBones,
    /// adds GameObjects under targetSkeleton.
    /// </summary>
    [ContextMenu("Apply Bone Mapping")]
    public void MapBones()
    {
        if (clothingPrefab == null || targetSkeleton == null)
        {
            Debug.LogError("Please specify both clothing prefab and target skeleton!");
            return;
        }
        
        // Инициализируем карту пользовательских соответствий
        InitializeCustomBoneMap();
        
        // Process all SkinnedMeshRenderers in the clothing prefab
        SkinnedMeshRenderer[] clothingMeshes = clothingPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        
        // The search above includes inactive children, so disabled clothing meshes are remapped
        // too.
        if (clothingMeshes.Length == 0)
        {
            Debug.LogError("No SkinnedMeshRenderer components found in clothing prefab!");
            return;
        }
        
        // Cache all bones from the target skeleton for faster access
        targetBoneCache.Clear();
        // The caches persist on the component between runs and must be reset here; customBoneMap
        // was rebuilt just above and gains fuzzy entries during this run.
        sourceBoneCache.Clear();
        notFoundBones.Clear();
        createdBones.Clear();
        
        // Рекурсивно получаем все кости из целевого скелета
        CacheBones(targetSkeleton.transform, targetBoneCache);
        
        // Добавляем все кости из источника для последующего создания отсутствующих
        HashSet<Transform> sourceBones = new HashSet<Transform>();
        // Null slots in a renderer's bones array are skipped, and the HashSet collapses Transforms
        // shared between renderers.
        foreach (var renderer in clothingMeshes)
        {
            foreach (var bone in renderer.bones)
            {
                if (bone != null)
                {
                    sourceBones.Add(bone);
                }
            }
            
            if (renderer.rootBone != null)
            {
                sourceBones.Add(renderer.rootBone);
            }
        }
        
        // Кэшируем иерархию исходных костей
        foreach (var bone in sourceBones)
        {
            // The climb goes upward to the top of the scene hierarchy, so ancestors no renderer
            // references are cached as well, giving CreateMissingBones their parents and local
            // transforms.
            CacheSourceBoneHierarchy(bone);
        }
        
        if (debugMode)
        {
            Debug.Log($"Found {targetBoneCache.Count} bones in target skeleton");
            Debug.Log($"Found {sourceBoneCache.Count} bones in source skeleton");
            if (enableFuzzyBoneMatching)
            {
                Debug.Log("Fuzzy bone matching is enabled");
            }
        }
        
        // Если включено создание отсутствующих костей, создаем их
        if (createMissingBones)
        {
            // Bones are created before remapping so that FindMatchingBone below finds them in
            // targetBoneCache.
            CreateMissingBones();
        }
        
        int successCount = 0;
        foreach (var renderer in clothingMeshes)
        {
            // Map each bone in the renderer
            Transform[] originalBones = renderer.bones;
            // Positions must line up with the original array because the mesh's bone weights refer
            // to bones by index; slots left unresolved, and slots that were null to begin with,
            // stay null.
            Transform[] remappedBones = new Transform[originalBones.Length];
            
            bool allBonesFound = true;
            int bonesFoundCount = 0;
            
            for (int i = 0; i < originalBones.Length; i++)
            {
                if (originalBones[i] == null)
                    continue;
                    
                string boneName = originalBones[i].name;
                // May record a new fuzzy match in customBoneMap and customBoneMappings as a side
                // effect.
                Transform targetBone = FindMatchingBone(boneName);
                
                if (targetBone != null)
                {
                    remappedBones[i] = targetBone;
                    bonesFoundCount++;
                }
                else
                {
                    if (!notFoundBones.Contains(boneName))
                    {
                        Debug.LogWarning($"Bone '{boneName}' not found in target skeleton!");
                        notFoundBones.Add(boneName);
                    }
                    
                    allBonesFound = false;
                    // Manteniendo el mismo orden para evitar problemas con bindposes
                }
            }
            
            // Se actualiza incluso en caso de correspondencia parcial si se encontraron suficientes huesos
            if (allBonesFound || (float)bonesFoundCount / originalBones.Length > 0.8f)
            {
                // Binding happens when every non-null slot resolved or strictly more than 80
                // percent did; null original slots count toward Length but never toward
                // bonesFoundCount. With 10 bones, 9 found gives 0.9 and binds, while 8 gives
                // exactly 0.8 and leaves the renderer untouched. An empty array counts as all
                // found, so the 0/0 ratio is never evaluated.
                renderer.bones = remappedBones;
                
                // Hueso raíz
                if (renderer.rootBone != null)
                {
                    // If the root bone has no match, the renderer keeps its original root, which
                    // still lies in the clothing hierarchy.
                    Transform rootBone = FindMatchingBone(renderer.rootBone.name);
                    if (rootBone != null)
                    {
                        renderer.rootBone = rootBone;
                    }
                }
                
                // Counts partially bound renderers as successes too.
                successCount++;
                
                if (debugMode)
                {
                    Debug.Log($"Bound mesh {renderer.name}: found {bonesFoundCount} of {originalBones.Length} bones");
                }
            }
            else
            {
                Debug.LogWarning($"Failed to bind mesh {renderer.name}: found only {bonesFoundCount} of {originalBones.Length} bones");
            }
        }
        
        Debug.Log($"Bone mapping completed. Successfully processed {successCount} of {clothingMeshes.Length} mesh(es).");
        
        // Показывываем кости, которые не удалось найти
        if (notFoundBones.Count > 0)
        {
            Debug.LogWarning($"List of bones not found ({notFoundBones.Count}):");
            foreach (var bone in notFoundBones)
            {
                Debug.LogWarning($" - {bone}");
            }
            
            Debug.LogWarning("Add these bones to the customBoneMappings list for manual mapping.");
        }
        
        // Информация о созданных костях
        if (createdBones.Count > 0)
        {
            Debug.Log($"Created {createdBones.Count} new bones in target skeleton.");
        }
    }
    
    // Rekursiv olarak hiyerarşiyi önbelleğe alır
    private void CacheSourceBoneHierarchy(Transform bone)
    {
        // Returns at the first name already cached, which ends the climb early once it reaches an
        // ancestor cached by an earlier bone; a different Transform sharing a cached name is
        // skipped, so the first one seen wins.
        if (bone == null || sourceBoneCache.ContainsKey(bone.name))
            return;
            
        sourceBoneCache[bone.name] = bone;
        
        // Родительские кости независимо от ссылок из сетки
        if (bone.parent != null)
        {
            CacheSourceBoneHierarchy(bone.parent);
        }
    }
    
    // Создаем все отсутствующие кости, начиная с корня
    private void CreateMissingBones()
    {
        // На первом этапе определяем все отсутствующие кости и их иерархию
        HashSet<string> missingBones = new HashSet<string>();
        // Maps a missing bone's name to its source parent's name; bones with no source parent get
        // no entry and are later treated as roots.
        Dictionary<string, string> boneParents = new Dictionary<string, string>();
        
        // Регистрируем все отсутствующие кости и их родителей
        foreach (var sourceBone in sourceBoneCache)
        {
            string boneName = sourceBone.Key;
            Transform bone = sourceBone.Value;
            
            // Если кость отсутствует в целевом скелете и у нее нет пользовательского маппинга
            if (!targetBoneCache.ContainsKey(boneName) && 
                !customBoneMap.ContainsKey(boneName) &&
                !(enableFuzzyBoneMatching && FindFuzzyBoneMatch(boneName) != null))
            {
                // Reaching here means no exact name, no custom mapping key and, when enabled, no
                // fuzzy match. A bone with a custom mapping is never created, even when its mapped
                // target name is absent. The fuzzy probe in the condition stores any match it
                // finds in customBoneMap, which is what lets the parent lookup below resolve
                // fuzzy-matched parents.
                missingBones.Add(boneName);
                
                if (bone.parent != null)
                {
                    string parentName = bone.parent.name;
                    boneParents[boneName] = parentName;
                }
            }
        }
        
        if (missingBones.Count == 0)
        {
            if (debugMode)
            {
                Debug.Log("No missing bones found to create");
            }
            return;
        }
        
        if (debugMode)
        {
            Debug.Log($"Found {missingBones.Count} missing bones to create");
        }
        
        // Создаем кости начиная с корневой, т.е. обрабатываем их в правильном порядке иерархии
        bool changed = true;
        // Each pass creates every bone whose parent is already available and stops once a pass
        // adds nothing. Example: Hips exists while Skirt_Root and its child Skirt_01 are missing;
        // Skirt_Root is created under Hips in pass one, and Skirt_01 follows in the same pass if
        // visited afterwards (createdBones updates immediately), otherwise in pass two.
        while (changed && missingBones.Count > 0)
        {
            changed = false;
            // Removals are deferred to after the loop because a HashSet cannot be modified while
            // it is being enumerated.
            List<string> processedBones = new List<string>();
            
            foreach (string boneName in missingBones)
            {
                string parentName;
                
                // Если нет информации о родителе, создаем корневую кость
                if (!boneParents.TryGetValue(boneName, out parentName))
                {
                    // Source bones with no parent are placed directly under the skeleton root.
                    CreateBone(boneName, targetSkeleton.transform);
                    processedBones.Add(boneName);
                    changed = true;
                    continue;
                }
                
                // Пытаемся найти родителя в целевом скелете или уже созданных костях
                Transform parent = null;
                
                // Проверяем существует ли родитель в целевом скелете
                if (targetBoneCache.TryGetValue(parentName, out Transform targetParent))
                {
                    // Parent resolution tries the exact target name, then a bone created in this
                    // or an earlier pass, then the custom map, the route through which
                    // fuzzy-matched parents are also found.
                    parent = targetParent;
                }
                // Или проверяем среди созданных костей
                else if (createdBones.TryGetValue(parentName, out Transform createdParent))
                {
                    parent = createdParent;
                }
                else
                {
                    // Пробуем найти родителя через пользовательский маппинг
                    if (customBoneMap.TryGetValue(parentName, out string mappedParent))
                    {
                        if (targetBoneCache.TryGetValue(mappedParent, out Transform mappedTargetParent))
                        {
                            parent = mappedTargetParent;
                        }
                    }
                }
                
                // Если нашли родителя, можно создать текущую кость
                if (parent != null)
                {
                    // A bone whose parent is still unresolved stays in missingBones for a later
                    // pass.
                    CreateBone(boneName, parent);
                    processedBones.Add(boneName);
                    changed = true;
                }
            }
            
            // Удаляем обработанные кости из списка отсутствующих
            foreach (string boneName in processedBones)
            {
                missingBones.Remove(boneName);
            }
        }
        
        // Если остались нерешенные кости, создаем их в корне
        if (missingBones.Count > 0)
        {
            // Left over are bones whose parent is neither present nor creatable, for example a
            // parent with a custom mapping whose target name is not in the skeleton.
            Debug.LogWarning($"Could not determine parents for {missingBones.Count} bones. Creating them at skeleton root.");
            foreach (string boneName in missingBones)
            {
                CreateBone(boneName, targetSkeleton.transform);
            }
        }
        
        // Добавляем созданные кости в кэш для дальнейшего использования
        foreach (var bone in createdBones)
        {
            // Merging makes created bones reachable by the exact-name lookup in FindMatchingBone
            // and eligible as fuzzy targets.
            targetBoneCache[bone.Key] = bone.Value;
        }
    }
    
    // Создает отсутствующую кость с сохранением ее трансформации
    private void CreateBone(string boneName, Transform parent)
    {
        // Bone data is read from sourceBoneCache, so this needs the cache filled by
        // CacheSourceBoneHierarchy first.
        if (!sourceBoneCache.TryGetValue(boneName, out Transform sourceBone))
        {
            Debug.LogWarning($"Could not find source bone '{boneName}' to copy");
            return;
        }
        
        // The new object starts at the scene root; SetParent keeps its world pose by default, but
        // the three local assignments after it overwrite that, so the bone sits relative to its
        // new parent exactly as the source bone sat relative to its own.
        GameObject boneObject = new GameObject(boneName);
        Transform newBone = boneObject.transform;
        
        // Устанавливаем родителя и копируем локальную трансформацию
        newBone.SetParent(parent);
        newBone.localPosition = sourceBone.localPosition;
        newBone.localRotation = sourceBone.localRotation;
        newBone.localScale = sourceBone.localScale;
        
        // The dictionary is updated at once so later bones in the same CreateMissingBones pass can
        // use this one as a parent.
        createdBones[boneName] = newBone;
        
        if (debugMode)
        {
            Debug.Log($"Created bone '{boneName}' with parent '{parent.name}'");
        }
    }
    
    private void InitializeCustomBoneMap()
    {
        // Entries with an empty name on either side are skipped, and a later entry for the same
        // source name replaces an earlier one.
        customBoneMap.Clear();
        
        foreach (var mapping in customBoneMappings)
        {
            if (!string.IsNullOrEmpty(mapping.sourceBoneName) && 
                !string.IsNullOrEmpty(mapping.targetBoneName))
            {
                customBoneMap[mapping.sourceBoneName] = mapping.targetBoneName;
            }
        }
    }
    
    /// <summary>
    /// A custom mapping wins only if its target name exists; otherwise lookup falls through to the
    /// exact name, created bones and, if enabled, fuzzy matching, and returns null when all fail.
    /// </summary>
    private Transform FindMatchingBone(string boneName)
    {
        // Проверяем пользовательский маппинг костей
        if (customBoneMap.TryGetValue(boneName, out string mappedBoneName))
        {
            if (targetBoneCache.TryGetValue(mappedBoneName, out Transform customBone))
            {
                return customBone;
            }
        }
        
        // Прямое соответствие по имени
        if (targetBoneCache.TryGetValue(boneName, out Transform exactMatch))
        {
            return exactMatch;
        }
        
        // Проверяем среди созданных костей
        if (createdBones.TryGetValue(boneName, out Transform createdBone))
        {
            return createdBone;
        }
        
        // Если нет точного соответствия и включено нечеткое сопоставление
        if (enableFuzzyBoneMatching)
        {
            return FindFuzzyBoneMatch(boneName);
        }
        
        return null;
    }
    
    // Нечеткое сопоставление костей на основе строкового расстояния
    private Transform FindFuzzyBoneMatch(string boneName)
    {
        // Сначала ищем без учета регистра
        foreach (var bone in targetBoneCache)
        {
            // A case-insensitive equal name is returned at once, before side filtering or scoring;
            // when several targets differ only in case, enumeration order decides.
            if (string.Equals(bone.Key, boneName, StringComparison.OrdinalIgnoreCase))
            {
                // Запоминаем для будущих замен
                if (!customBoneMap.ContainsKey(boneName))
                {
                    // Recorded only when the name has no mapping yet, so an existing mapping is
                    // never replaced here.
                    customBoneMap[boneName] = bone.Key;
                    customBoneMappings.Add(new BoneMapping { sourceBoneName = boneName, targetBoneName = bone.Key });
                }
                return bone.Value;
            }
        }
        
        // Проверка на суффиксы _L, _R, left, right
        string simplifiedName = Regex.Replace(boneName, @"[^a-zA-Z0-9]", "").ToLower();
        // Side tests are case-sensitive substring checks on the raw name; a name containing "_L"
        // anywhere, or ending in "_l", counts as left.
        bool isLeftSide = boneName.Contains("_L") || boneName.EndsWith("_l") || 
                          boneName.Contains("left") || boneName.Contains("Left");
        bool isRightSide = boneName.Contains("_R") || boneName.EndsWith("_r") || 
                           boneName.Contains("right") || boneName.Contains("Right");
        
        Dictionary<string, float> similarities = new Dictionary<string, float>();
        
        foreach (var bone in targetBoneCache)
        {
            // Target names are simplified the same way as the source: everything but ASCII letters
            // and digits is removed, then lower-cased, so "Upper_Arm.L" becomes "upperarml".
            string targetBoneName = Regex.Replace(bone.Key, @"[^a-zA-Z0-9]", "").ToLower();
            
            // Проверяем соответствие сторон (левая/правая)
            bool targetIsLeftSide = bone.Key.Contains("_L") || bone.Key.EndsWith("_l") || 
                                    bone.Key.Contains("left") || bone.Key.Contains("Left");
            bool targetIsRightSide = bone.Key.Contains("_R") || bone.Key.EndsWith("_r") || 
                                    bone.Key.Contains("right") || bone.Key.Contains("Right");
            
            // Не сопоставляем левые с правыми и наоборот
            if ((isLeftSide && targetIsRightSide) || (isRightSide && targetIsLeftSide))
                continue;
            
            // Считаем расстояние Левенштейна для нечеткого сопоставления
            float similarity = CalculateSimilarity(simplifiedName, targetBoneName);
            
            // Only a conflicting side is rejected; a sided source can still match an unsided
            // target and the reverse.
            if (similarity >= fuzzyMatchThreshold)
            {
                similarities[bone.Key] = similarity;
            }
        }
        
        // Если нашли несколько совпадений, выбираем наиболее похожее
        if (similarities.Count > 0)
        {
            // LINQ ordering is stable, so ties go to whichever target comes first in
            // targetBoneCache's enumeration; ties are common, as source "spine" scores 0.9 against
            // both "spine1" and "spine2".
            string bestMatch = similarities.OrderByDescending(m => m.Value).First().Key;
            
            // Запоминаем для будущих замен
            if (!customBoneMap.ContainsKey(boneName))
            {
                // The debug line is printed only when the match is newly recorded.
                customBoneMap[boneName] = bestMatch;
                customBoneMappings.Add(new BoneMapping { sourceBoneName = boneName, targetBoneName = bestMatch });
                
                if (debugMode)
                {
                    Debug.Log($"Fuzzy match: '{boneName}' -> '{bestMatch}' (similarity: {similarities[bestMatch]:P})");
                }
            }
            
            // The match is returned even when boneName already had a different custom mapping,
            // which stays unchanged.
            return targetBoneCache[bestMatch];
        }
        
        return null;
    }
    
    // Calculate similarity/distance between two strings
    private float CalculateSimilarity(string s1, string s2)
    {
        // A name made only of symbols simplifies to an empty string and scores 0 against
        // everything.
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            return 0f;
        
        // Самый простой способ - если одна строка содержит другую
        if (s1.Contains(s2) || s2.Contains(s1))
            return 0.9f;
            
        // Левенштейновское расстояние как базовый метод сравнения
        int distance = LevenshteinDistance(s1, s2);
        // Containment already returned a flat 0.9 whatever the length gap, so "arm" against
        // "forearm" scores 0.9; otherwise "forarm" against "forearm" gives distance 1, length 7,
        // and 1 - 1/7 ≈ 0.857.
        int maxLength = Mathf.Max(s1.Length, s2.Length);
        
        // Преобразуем расстояние во "схожесть" диапазона от 0 до 1
        return 1f - ((float)distance / maxLength);
    }
    
    // Расчет расстояния Левенштейна между двумя строками
    private int LevenshteinDistance(string s1, string s2)
    {
        // Cell [i, j] holds the edit distance between the first i characters of s1 and the first j
        // of s2, with memory proportional to the product of the lengths.
        int[,] matrix = new int[s1.Length + 1, s2.Length + 1];
        
        // Инициализация матрицы
        for (int i = 0; i <= s1.Length; i++)
            matrix[i, 0] = i;
            
        for (int j = 0; j <= s2.Length; j++)
            matrix[0, j] = j;
            
        // Заполнение матрицы
        for (int j = 1; j <= s2.Length; j++)
        {
            for (int i = 1; i <= s1.Length; i++)
            {
                // Matching characters carry the diagonal cost over unchanged; any other
                // substitution adds one edit.
                int substitutionCost = (s1[i-1] == s2[j-1]) ? 0 : 1;
                
                matrix[i, j] = Mathf.Min(
                    Mathf.Min(
                        matrix[i-1, j] + 1, // Удаление
                        matrix[i, j-1] + 1  // Вставка
                    ),
                    matrix[i-1, j-1] + substitutionCost // Замена
                );
            }
        }
        
        return matrix[s1.Length, s2.Length];
    }
    
    /// <summary>
    /// Visits current and every descendant depth-first, not only Transforms used as bones; on
    /// duplicate names the one visited last overwrites, unlike CacheSourceBoneHierarchy, which
    /// keeps the first.
    /// </summary>
    private void CacheBones(Transform current, Dictionary<string, Transform> boneMap)
    {
        boneMap[current.name] = current;
        
        foreach (Transform child in current)
        {
            CacheBones(child, boneMap);
        }
    }
    
    /// <summary>
    /// The copy is spawned at the skeleton's position and rotation without a parent.
    /// </summary>
    [ContextMenu("Create Instance with Mapped Bones")]
    public void InstantiateWithMappedBones()
    {
        if (clothingPrefab == null || targetSkeleton == null)
        {
            Debug.LogError("Please specify both clothing prefab and target skeleton!");
            return;
        }
        
        // Create an instance of the clothing item
        GameObject clothingInstance = Instantiate(clothingPrefab, targetSkeleton.transform.position, targetSkeleton.transform.rotation);
        clothingInstance.name = clothingPrefab.name + " (Mapped)";
        
        // Create a temporary mapper component to handle the mapping
        var tempMapper = clothingInstance.AddComponent<ClothingBoneMapper>();
        // The temporary mapper uses the new instance as its clothing, so the copy's renderers are
        // remapped rather than those in clothingPrefab; the list is copied so fuzzy matches
        // recorded during the run are not added to this component's list. debugMode and
        // applyOnStart keep their defaults.
        tempMapper.clothingPrefab = clothingInstance;
        tempMapper.targetSkeleton = targetSkeleton;
        tempMapper.enableFuzzyBoneMatching = enableFuzzyBoneMatching;
        tempMapper.fuzzyMatchThreshold = fuzzyMatchThreshold;
        tempMapper.customBoneMappings = new List<BoneMapping>(customBoneMappings);
        tempMapper.createMissingBones = createMissingBones;
        
        // Map the bones
        tempMapper.MapBones();
        
        // Remove the temporary component
        DestroyImmediate(tempMapper);
        
        // The copy keeps its own bone hierarchy as children; only its renderers now reference the
        // skeleton, plus any bones created under it.
        Debug.Log("Created model instance with mapped bones: " + clothingInstance.name);
    }
    
    /// <summary>
    /// Uses a local dictionary so the mapper's caches are untouched; bones sharing a name are
    /// listed once.
    /// </summary>
    [ContextMenu("Print Target Skeleton Bones")]
    public void PrintTargetBones()
    {
        if (targetSkeleton == null)
        {
            Debug.LogError("Target skeleton not specified!");
            return;
        }
        
        Dictionary<string, Transform> targetBones = new Dictionary<string, Transform>();
        CacheBones(targetSkeleton.transform, targetBones);
        
        Debug.Log($"Target skeleton bones list ({targetBones.Keys.Count}):");
        foreach (var boneName in targetBones.Keys.OrderBy(b => b))
        {
            Debug.Log($" - {boneName}");
        }
    }
    
    /// <summary>
    /// Only reports: bones are compared by exact name, without customBoneMappings or created bones.
    /// </summary>
    [ContextMenu("Check Problem Bones")]
    public void CheckProblemBones()
    {
        if (clothingPrefab == null || targetSkeleton == null)
        {
            Debug.LogError("Please specify both clothing prefab and target skeleton!");
            return;
        }
        
        SkinnedMeshRenderer[] clothingMeshes = clothingPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        
        if (clothingMeshes.Length == 0)
        {
            Debug.LogError("No SkinnedMeshRenderer components found in clothing prefab!");
            return;
        }
        
        // Get all bones from target skeleton
        Dictionary<string, Transform> targetBones = new Dictionary<string, Transform>();
        CacheBones(targetSkeleton.transform, targetBones);
        
        // Собираем информацию об отсутствующих костях
        HashSet<string> sourceBones = new HashSet<string>();
        HashSet<string> missingBones = new HashSet<string>();
        
        foreach (var renderer in clothingMeshes)
        {
            foreach (var bone in renderer.bones)
            {
                if (bone != null)
                {
                    sourceBones.Add(bone.name);
                    
                    if (!targetBones.ContainsKey(bone.name))
                    {
                        missingBones.Add(bone.name);
                    }
                }
            }
            
            // A missing root bone is reported but not counted in the source total printed below.
            if (renderer.rootBone != null && !targetBones.ContainsKey(renderer.rootBone.name))
            {
                missingBones.Add(renderer.rootBone.name);
            }
        }
        
        Debug.Log($"Total bones in source model: {sourceBones.Count}");
        Debug.Log($"Bones missing in target skeleton: {missingBones.Count}");
        
        if (missingBones.Count > 0)
        {
            Debug.LogWarning("List of missing bones:");
            foreach (var bone in missingBones.OrderBy(b => b))
            {
                Debug.LogWarning($" - {bone}");
            }
            
            // Выводим предложения для сопоставления
            if (enableFuzzyBoneMatching)
            {
                Debug.Log("Suggested matches for missing bones:");
                
                foreach (var missingBone in missingBones)
                {
                    // Unlike FindFuzzyBoneMatch, there is no case-insensitive pass and no
                    // left/right filter; up to three targets at or above the threshold are listed,
                    // and nothing is recorded.
                    string simplifiedName = Regex.Replace(missingBone, @"[^a-zA-Z0-9]", "").ToLower();
                    
                    var potentialMatches = targetBones.Keys
                        .Select(tb => new { 
                            TargetBone = tb, 
                            Similarity = CalculateSimilarity(
                                Regex.Replace(tb, @"[^a-zA-Z0-9]", "").ToLower(), 
                                simplifiedName)
                        })
                        .Where(m => m.Similarity >= fuzzyMatchThreshold)
                        .OrderByDescending(m => m.Similarity)
                        .Take(3);
                    
                    if (potentialMatches.Any())
                    {
                        Debug.Log($" - {missingBone} => Possible matches:");
                        foreach (var match in potentialMatches)
                        {
                            Debug.Log($"   * {match.TargetBone} (similarity: {match.Similarity:P})");
                        }
                    }
                }
            }
            
            if (createMissingBones)
            {
                Debug.Log("You can use the 'Add Missing Bones' function to automatically create missing bones.");
            }
        }
        else
        {
            Debug.Log("All bones from source model are present in target skeleton!");
        }
    }
    
    /// <summary>
    /// Creates bones regardless of createMissingBones and remaps no renderer.
    /// </summary>
    [ContextMenu("Add Missing Bones")]
    public void AddMissingBones()
    {
        if (clothingPrefab == null || targetSkeleton == null)
        {
            Debug.LogError("Please specify both clothing prefab and target skeleton!");
            return;
        }
        
        // Процесс все SkinnedMeshRenderer в префабе одежды
        SkinnedMeshRenderer[] clothingMeshes = clothingPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        
        if (clothingMeshes.Length == 0)
        {
            Debug.LogError("No SkinnedMeshRenderer components found in clothing prefab!");
            return;
        }
        
        // Кэшируем все кости из целевого скелета
        targetBoneCache.Clear();
        sourceBoneCache.Clear();
        createdBones.Clear();
        
        // customBoneMap is not rebuilt from customBoneMappings here, so it holds whatever the last
        // MapBones run and later fuzzy matches left in it.
        CacheBones(targetSkeleton.transform, targetBoneCache);
        
        int initialBoneCount = targetBoneCache.Count;
        
        // Собираем кости из исходной модели
        HashSet<Transform> sourceBones = new HashSet<Transform>();
        foreach (var renderer in clothingMeshes)
        {
            foreach (var bone in renderer.bones)
            {
                if (bone != null)
                {
                    sourceBones.Add(bone);
                }
            }
            
            if (renderer.rootBone != null)
            {
                sourceBones.Add(renderer.rootBone);
            }
        }
        
        // Кэшируем иерархию исходных костей для последующего создания
        foreach (var bone in sourceBones)
        {
            CacheSourceBoneHierarchy(bone);
        }
        
        // Создаем отсутствующие кости
        CreateMissingBones();
        
        Debug.Log($"Bone addition completed: added {createdBones.Count} bones to target skeleton.");
        // Counts unique names, because targetBoneCache and createdBones are keyed by name.
        Debug.Log($"Before: {initialBoneCount}, after: {initialBoneCount + createdBones.Count} bones.");
    }
} 
