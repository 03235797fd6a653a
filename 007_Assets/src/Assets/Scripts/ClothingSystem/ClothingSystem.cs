/*
 * Dresses a skinned character at runtime by cloning clothing renderers and rebinding them onto the
 * character's skeleton. PutOnClothItem first takes off any worn item that shares a body slot on
 * the same layer. It then clones each render data's meshes and body-part replacements, grafting
 * bones the character lacks as AdditiveBone copies. TakeOffClothItem releases those bones by owner
 * count and destroys the clones. Both end in DressCharacter, which rebuilds visible body parts,
 * materials and mesh visibility from the dressed list alone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/// <summary>
/// Tags a bone grafted onto the character from clothing. owners holds the cloned renderers using
/// it, and take-off destroys the bone once this list is empty.
/// </summary>
public class AdditiveBone : MonoBehaviour
{
    public List<SkinnedMeshRenderer> owners = new List<SkinnedMeshRenderer>();
}
/// <summary>
/// Materials that DressCharacter puts back on a slot before clothing body materials apply. They are
/// read from each slot's original body part, so those originals need this component.
/// </summary>
public class BodyPartOriginalMaterials : MonoBehaviour
{
    public Material[] originalMaterials;
    public Material originalMaterial;
}
/// <summary>
/// Replacement body-part meshes, one per slot entry. rootBone is the skeleton root they are
/// authored against and is matched by name to a character bone when rebinding.
/// </summary>
public class BodyPartsOverride : MonoBehaviour
{
    public Transform rootBone;
    public List<SlotTypeToBodyPart> slotTypeToBodyParts = new List<SlotTypeToBodyPart>();
}
/// <summary>
/// Marker attribute for int fields that hold a body-slot mask; it carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class BodySlotMaskAttribute : PropertyAttribute
{
}
[Serializable]
public class ClothItemRenderData
{
    /// <summary>
    /// Bitmask of covered body slots. LayerMasksUtils.GetLayers turns it into slot indices that are
    /// used to index bodyParts.
    /// </summary>
    [BodySlotMask]
    public int bodySlots;
    /// <summary>
    /// Applied to each covered slot's body part unless a higher-layer total overlap covers that
    /// slot. With duplicateBody it is added as a second material after the body's first material
    /// instead of replacing it.
    /// </summary>
    public Material bodyMaterial;
    public bool duplicateBody;
    public BodyPartsOverride bodyPartsOverride;
    /// <summary>
    /// When true, this render data hides the cloth meshes of render data on a lower layer wherever
    /// their slots meet.
    /// </summary>
    public bool totalOverlaps = true;
    /// <summary>
    /// Compared by integer value, where higher sits over lower. Two items with the same layer on a
    /// shared slot cannot be worn together.
    /// </summary>
    public ClothLayer layer = ClothLayer.СLOTHES;
    public List<SkinnedMeshRenderer> skinnedMeshRenderers = new List<SkinnedMeshRenderer>();
}
[Serializable]
public class ClothItem : MonoBehaviour
{
    /// <summary>
    /// Root of the clothing's own skeleton. A character bone with the same name must exist, because
    /// rebinding starts there.
    /// </summary>
    public Transform rootBone;
    public List<ClothItemRenderData> renderDatas = new List<ClothItemRenderData>();
}
[Serializable]
public class SlotTypeToBodyPart
{
    public BodySlotType slotType;
    public SkinnedMeshRenderer meshRenderer;
    public SlotTypeToBodyPart(BodySlotType slotType, SkinnedMeshRenderer meshRenderer)
    {
        this.slotType = slotType;
        this.meshRenderer = meshRenderer;
    }
}
public class DressableCharacter : MonoBehaviour
{
    public Transform rootBone;
    /// <summary>
    /// Both arrays are indexed by slot integer value. originalBodyParts holds the character's own
    /// renderers; bodyParts holds what DressCharacter left per slot, which may be an override or
    /// null.
    /// </summary>
    public SkinnedMeshRenderer[] originalBodyParts = new SkinnedMeshRenderer[32];
    public SkinnedMeshRenderer[] bodyParts = new SkinnedMeshRenderer[32];
    public List<DressedClothItem> dressedClothItems = new List<DressedClothItem>();
    /// <summary>
    /// Compares by reference against the source ClothItem.
    /// </summary>
    public bool IsDressed(ClothItem clothItem)
    {
        foreach (var item in dressedClothItems)
        {
            if (item.clothItem == clothItem)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Searches rootBone itself and its descendants, returning the first exact name match or null.
    /// </summary>
    public static Transform GetBoneByName(Transform rootBone, string name)
    {
        var transforms = rootBone.GetComponentsInChildren<Transform>();
        foreach (Transform transform in transforms)
        {
            if (transform.name.Equals(name))
                return transform;
        }
        return null;
    }
    /// <summary>
    /// Checks direct children only, so AddAdditiveBones matches the two hierarchies level by level.
    /// </summary>
    public static Transform GetCharacterChildBoneByName(Transform rootBone, string name)
    {
        for (int i = 0; i < rootBone.childCount; i++)
        {
            Transform transform = rootBone.GetChild(i);
            if (transform.name.Equals(name))
                return transform;
        }
        return null;
    }
    /// <summary>
    /// Walks the clothing bone tree alongside the character's and fills nameToBone with the
    /// character-side transform for each clothing bone name. A same-named character child is reused
    /// and the walk recurses into it; otherwise the whole clothing subtree is cloned under the
    /// character bone. Example: clothing Hips with children Spine and Skirt, against a character
    /// Hips with only Spine, maps Hips and Spine to character bones and clones Skirt with its
    /// children.
    /// </summary>
    public static void AddAdditiveBones(Transform characterBone, Transform clothBone,
        List<Transform> addedBones, SkinnedMeshRenderer skinnedMeshRenderer,
        Dictionary<string, Transform> nameToBone)
    {
        nameToBone[clothBone.name] = characterBone;
        for (int i = 0; i < clothBone.childCount; i++)
        {
            Transform transform = clothBone.GetChild(i);
            Transform bone = GetCharacterChildBoneByName(characterBone, transform.name);
            if (bone == null)
            {
                // Instantiate appends "(Clone)" to the copy's name, so the name is reset to keep
                // later name lookups matching.
                bone = Object.Instantiate(transform.gameObject, characterBone).transform;
                bone.name = transform.name;
                AdditiveBone newAdditiveBone = bone.GetComponent<AdditiveBone>();
                if (newAdditiveBone == null)
                    newAdditiveBone = bone.gameObject.AddComponent<AdditiveBone>();
                // The renderer becomes an owner so take-off can tell when the grafted bone is no
                // longer used.
                newAdditiveBone.owners.Add(skinnedMeshRenderer);
                addedBones.Add(bone);
                // Every transform in the cloned subtree is mapped here, so no recursion is needed
                // below this point.
                var bones = bone.GetComponentsInChildren<Transform>();
                foreach (Transform b in bones)
                {
                    nameToBone[b.name] = b;
                }
            }
            else
            {
                AdditiveBone existingAdditiveBone = bone.GetComponent<AdditiveBone>();
                // A match that is itself a grafted bone from another worn item gains this renderer
                // as an owner and is recorded in addedBones so this item's take-off releases it.
                // Plain character bones are never recorded.
                if (existingAdditiveBone != null)
                {
                    existingAdditiveBone.owners.Add(skinnedMeshRenderer);
                    if (!addedBones.Contains(bone))
                        addedBones.Add(bone);
                }
                AddAdditiveBones(bone, transform, addedBones, skinnedMeshRenderer, nameToBone);
            }
        }
    }
    /// <summary>
    /// Removes conflicting items, clones this item's renderers and body overrides onto the
    /// character, records them in a new DressedClothItem, then rebuilds.
    /// </summary>
    public static void PutOnClothItem(DressableCharacter dressableCharacter, ClothItem clothItem)
    {
        var characterRootBone = dressableCharacter.rootBone;
        // Runs backwards because TakeOffClothItem removes entries from dressedClothItems during
        // the loop.
        for (int i = dressableCharacter.dressedClothItems.Count - 1; i >= 0; i--)
        {
            DressedClothItem item = dressableCharacter.dressedClothItems[i];
            if (!IsClothItemsCompatible(item.clothItem, clothItem))
            {
                TakeOffClothItem(dressableCharacter, item);
            }
        }
        DressedClothItem dressedClothItem = new DressedClothItem(clothItem);

        foreach (ClothItemRenderData renderData in clothItem.renderDatas)
        {
            DressedItemRenderData dressedItemRenderData = new DressedItemRenderData(renderData);
            dressedClothItem.dressedRenderDatas.Add(dressedItemRenderData);
            
            if (renderData.skinnedMeshRenderers.Count > 0)
            {
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in renderData.skinnedMeshRenderers)
                {
                    // Each renderer gets a fresh name map, so lookups never see another renderer's
                    // mappings. All of them share the item's addedBones.
                    var  meshRenderer = CreateMeshRenderer(skinnedMeshRenderer, characterRootBone, clothItem.rootBone,
                        dressedClothItem.addedBones,
                        new Dictionary<string, Transform>());
                    dressedItemRenderData.meshRenderers.Add(meshRenderer);
                }
            }
            
            if (renderData.bodyPartsOverride != null)
            {
                foreach (SlotTypeToBodyPart slotTypeToBodyPart in renderData.bodyPartsOverride.slotTypeToBodyParts)
                {
                    // A null override renderer is still recorded, and DressCharacter then leaves
                    // that slot with its original hidden and nothing in its place.
                    SkinnedMeshRenderer meshRenderer = null;
                    if (slotTypeToBodyPart.meshRenderer != null)
                    {
                        meshRenderer = CreateMeshRenderer(slotTypeToBodyPart.meshRenderer, characterRootBone, renderData.bodyPartsOverride.rootBone,
                            dressedClothItem.addedBones, new Dictionary<string, Transform>());
                    }
                    dressedItemRenderData.slotTypeToBodyParts.Add(new SlotTypeToBodyPart(slotTypeToBodyPart.slotType, meshRenderer));
                }
            }
        }

        // Added last, so its overrides and body materials are applied after those of items already
        // worn.
        dressableCharacter.dressedClothItems.Add(dressedClothItem);
        DressCharacter(dressableCharacter);
    }
    /// <summary>
    /// Clones the renderer, grafts the clothing skeleton onto the character, then rebinds each bone
    /// by name through nameToBone. A null source bone or an unmapped name leaves that entry null.
    /// The root bone's name must be in the map, or the lookup throws.
    /// </summary>
    public static SkinnedMeshRenderer CreateMeshRenderer(SkinnedMeshRenderer skinnedMeshRenderer,
        Transform characterRootBone, Transform clothItemRootBone, List<Transform> addedBones, Dictionary<string, Transform> nameToBone)
    {
        SkinnedMeshRenderer meshRenderer = Object.Instantiate(skinnedMeshRenderer);
        // Read before rebinding, while it still points into the clothing skeleton; it is resolved
        // by name at the end.
        Transform rootBone = meshRenderer.rootBone;
        AddAdditiveBones(GetBoneByName(characterRootBone, clothItemRootBone.name), clothItemRootBone, addedBones,
            meshRenderer, nameToBone);
        // A new array is built and assigned whole, because the bones property returns a copy and
        // editing it in place would not reach the renderer.
        var bones = new Transform[meshRenderer.bones.Length];
        for (int i = 0; i < meshRenderer.bones.Length; i++)
        {
            Transform bone = meshRenderer.bones[i];
            if (bone == null)
            {
                Debug.Log("bone is null");
                continue;
            }

            if (nameToBone.TryGetValue(bone.name, out Transform boneFromMap))
            {
                bones[i] = boneFromMap;
            }
            else
            {
                Debug.LogError("Couldn't find bone with name " + bone.name);
            }
        }
        meshRenderer.bones = bones;
        meshRenderer.rootBone = nameToBone[rootBone.name];
        return meshRenderer;
    }
    /// <summary>
    /// Rebuilds the look in order: reset every slot to its original renderer, apply body-part
    /// overrides, find each slot's highest-layer total overlap, restore original materials, then
    /// apply body materials and hide covered meshes.
    /// </summary>
    public static void DressCharacter(DressableCharacter dressableCharacter)
    {
        
        for (int i = 0; i < dressableCharacter.bodyParts.Length; i++)
        {
            SkinnedMeshRenderer originalBodyPart = dressableCharacter.originalBodyParts[i];
            dressableCharacter.bodyParts[i] = originalBodyPart;
            if (originalBodyPart != null)
            {
                originalBodyPart.enabled = true;
            }
        }

        foreach (var dressedClothItem in dressableCharacter.dressedClothItems)
        {
            foreach (var dressedRenderData in dressedClothItem.dressedRenderDatas)
            {
                if (dressedRenderData.slotTypeToBodyParts.Count > 0)
                {
                    foreach (SlotTypeToBodyPart slotTypeToBodyPart in dressedRenderData.slotTypeToBodyParts)
                    {
                        int slot = (int) slotTypeToBodyPart.slotType;

                        // Needs an original renderer in every overridden slot. When two items
                        // override one slot, the later one in the list wins.
                        dressableCharacter.originalBodyParts[slot].enabled = false;
                        dressableCharacter.bodyParts[slot] = slotTypeToBodyPart.meshRenderer;
                    }
                }
            }
        }

        // Maps a slot index to the totalOverlaps render data with the highest layer value on it.
        // On equal layers, the first in list order stays.
        Dictionary<int, DressedItemRenderData> lastLayerTotalOverlap = new Dictionary<int, DressedItemRenderData>();
        List<int> layerMasks = new List<int>();
        foreach (var dressedClothItem in dressableCharacter.dressedClothItems)
        {
            foreach (var dressedItemRenderData in dressedClothItem.dressedRenderDatas)
            {
                ClothItemRenderData clothItemRenderData = dressedItemRenderData.renderData;
                if (clothItemRenderData.totalOverlaps)
                {
                    LayerMasksUtils.GetLayers(clothItemRenderData.bodySlots, layerMasks);
                    foreach (var layerMask in layerMasks)
                    {
                        if (lastLayerTotalOverlap.TryGetValue(layerMask, out DressedItemRenderData lastTotalOverlap))
                        {
                            // For example, one on layer value 2 replaces one on value 1 for that
                            // slot, while another on value 1 does not.
                            if ((int)lastTotalOverlap.renderData.layer < (int)clothItemRenderData.layer)
                            {
                                lastLayerTotalOverlap[layerMask] = dressedItemRenderData;
                            }
                        }
                        else
                        {
                            lastLayerTotalOverlap[layerMask] = dressedItemRenderData;
                        }
                    }
                }
            }
        }
        
        for (int index = 0; index < dressableCharacter.bodyParts.Length; index++)
        {
            SkinnedMeshRenderer bodyPart = dressableCharacter.bodyParts[index];
            if (bodyPart == null)
                continue;
            
            // Materials come from the slot's original renderer even when an override is shown.
            // This also clears body materials left by items since taken off.
            var bodyPartOriginalMaterials = dressableCharacter.originalBodyParts[index].GetComponent<BodyPartOriginalMaterials>();
            bodyPart.sharedMaterial = bodyPartOriginalMaterials.originalMaterial;
            bodyPart.sharedMaterials = bodyPartOriginalMaterials.originalMaterials;
        }
        
        foreach (var dressedClothItem in dressableCharacter.dressedClothItems)
        {
            foreach (var dressedItemRenderData in dressedClothItem.dressedRenderDatas)
            {
                ClothItemRenderData clothItemRenderData = dressedItemRenderData.renderData;
                LayerMasksUtils.GetLayers(clothItemRenderData.bodySlots, layerMasks);
                // Set when any one of this render data's slots is covered. All of its cloth meshes
                // are then hidden, not only those over that slot.
                bool hideMeshes = false;
                foreach (int layerMask in layerMasks)
                {
                    bool addMainMaterial = false;
                    if (lastLayerTotalOverlap.TryGetValue(layerMask, out DressedItemRenderData totalOverlapRenderData))
                    {
                        // Equal layers do not cover each other, so the covering item and items on
                        // its own layer still show.
                        if ((int)totalOverlapRenderData.renderData.layer > (int)clothItemRenderData.layer)
                        {
                            addMainMaterial = true;
                            hideMeshes = true;
                        }
                    }

                    // Covered slots get no body material and keep the original material restored
                    // above.
                    if (!addMainMaterial && clothItemRenderData.bodyMaterial != null)
                    {
                        var bodyPart = dressableCharacter.bodyParts[layerMask];
                        if (bodyPart == null)
                            continue;
                        if (clothItemRenderData.duplicateBody)
                        {
                            // sharedMaterial is the first material, so a later duplicating item
                            // replaces the second material rather than adding a third.
                            var sharedMaterial = bodyPart.sharedMaterial;
                            bodyPart.sharedMaterials = new Material[]
                            {
                                sharedMaterial, clothItemRenderData.bodyMaterial
                            };
                        }
                        else
                        {
                            bodyPart.sharedMaterial = clothItemRenderData.bodyMaterial;
                        }
                    }
                }

                foreach (SkinnedMeshRenderer meshRenderer in dressedItemRenderData.meshRenderers)
                {
                    // Set on every rebuild, so meshes hidden earlier reappear once the covering
                    // item is taken off; body-part overrides are not affected.
                    meshRenderer.enabled = !hideMeshes;
                }
            }
        }
    }
    
    /// <summary>
    /// Uses the first dressed entry made from this ClothItem and does nothing when it is not worn.
    /// </summary>
    public static void TakeOffClothItem(DressableCharacter dressableCharacter, ClothItem clothItem)
    {
        DressedClothItem dressedClothItemToTakeOff = null;
        foreach (var dressedClothItem in dressableCharacter.dressedClothItems)
        {
            if (dressedClothItem.clothItem == clothItem)
            {
                dressedClothItemToTakeOff = dressedClothItem;
                break;
            }
        }

        if (dressedClothItemToTakeOff == null)
            return;
        
        TakeOffClothItem(dressableCharacter, dressedClothItemToTakeOff);
    }
    
    /// <summary>
    /// Removes the entry, releases its claims on grafted bones, destroys its cloned renderers, then
    /// rebuilds. The entry is removed before DressCharacter runs so the rebuild no longer sees it.
    /// </summary>
    public static void TakeOffClothItem(DressableCharacter dressableCharacter, DressedClothItem dressedClothItem)
    {
        dressableCharacter.dressedClothItems.Remove(dressedClothItem);
        if (dressedClothItem.dressedRenderDatas != null)
        {
            if (dressedClothItem.addedBones != null)
            {
                foreach (Transform bone in dressedClothItem.addedBones)
                {
                    AdditiveBone additiveBone = bone.GetComponent<AdditiveBone>();
                    foreach (DressedItemRenderData dressedItemRenderData in dressedClothItem.dressedRenderDatas)
                    {
                        foreach (SkinnedMeshRenderer meshRenderer in dressedItemRenderData.meshRenderers)
                        {
                            // Both cloth-mesh clones and body-override clones can own a bone, so
                            // each is removed from owners.
                            int index = additiveBone.owners.IndexOf(meshRenderer);
                            if (index >= 0)
                                additiveBone.owners.RemoveAt(index);
                        }
            
                        foreach (SlotTypeToBodyPart slotTypeToBodyPart in dressedItemRenderData.slotTypeToBodyParts)
                        {
                            if (slotTypeToBodyPart.meshRenderer == null)
                                continue;
                            int index = additiveBone.owners.IndexOf(slotTypeToBodyPart.meshRenderer);
                            if (index >= 0)
                                additiveBone.owners.RemoveAt(index);
                        }
                    }
            
                    // A bone still owned by other worn items' renderers is kept. Destroying it
                    // also removes its child transforms.
                    if (additiveBone.owners.Count == 0)
                    {
                        Debug.Log("Destroy: " + bone.name);
                        Object.DestroyImmediate(bone.gameObject);
                    }
                }    
            }
            
            foreach (DressedItemRenderData dressedItemRenderData in dressedClothItem.dressedRenderDatas)
            {
                foreach (var meshRenderer in dressedItemRenderData.meshRenderers)
                {
                    Object.DestroyImmediate(meshRenderer.gameObject);
                }
                foreach (SlotTypeToBodyPart slotTypeToBodyPart in dressedItemRenderData.slotTypeToBodyParts)
                {
                    if (slotTypeToBodyPart.meshRenderer == null)
                        continue;
                    Object.DestroyImmediate(slotTypeToBodyPart.meshRenderer.gameObject);
                }
            }
        }
        
        DressCharacter(dressableCharacter);
    }
    /// <summary>
    /// Two items conflict when any pair of their render datas shares a slot bit and has the same
    /// layer. Example: masks 0b0110 and 0b0100 AND to 4, so equal layers conflict; on different
    /// layers both can be worn.
    /// </summary>
    public static bool IsClothItemsCompatible(ClothItem item1, ClothItem item2)
    {
        foreach (ClothItemRenderData renderData1 in item1.renderDatas)
        {
            foreach (ClothItemRenderData renderData2 in item2.renderDatas)
            {
                if ((renderData1.bodySlots & renderData2.bodySlots) > 0 && renderData1.layer == renderData2.layer)
                {
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// Returns the member's name as text for each listed slot and null for any other value.
    /// </summary>
    public static string BodySlotTypeToName(BodySlotType bodySlotType)
    {
        switch (bodySlotType)
        {
            case BodySlotType.LEG_L_01:
                return "LEG_L_01";
            case BodySlotType.LEG_L_02:
                return "LEG_L_02";
            case BodySlotType.LEG_L_03:
                return "LEG_L_03";
            case BodySlotType.LEG_L_04:
                return "LEG_L_04";
            case BodySlotType.LEG_L_05:
                return "LEG_L_05";
            case BodySlotType.LEG_L_06:
                return "LEG_L_06";
            case BodySlotType.LEG_L_07:
                return "LEG_L_07";
            case BodySlotType.LEG_R_01:
                return "LEG_R_01";
            case BodySlotType.LEG_R_02:
                return "LEG_R_02";
            case BodySlotType.LEG_R_03:
                return "LEG_R_03";
            case BodySlotType.LEG_R_04:
                return "LEG_R_04";
            case BodySlotType.LEG_R_05:
                return "LEG_R_05";
            case BodySlotType.LEG_R_06:
                return "LEG_R_06";
            case BodySlotType.LEG_R_07:
                return "LEG_R_07";
            case BodySlotType.HAND_L_01:
                return "HAND_L_01";
            case BodySlotType.HAND_L_02:
                return "HAND_L_02";
            case BodySlotType.HAND_L_03:
                return "HAND_L_03";
            case BodySlotType.HAND_L_04:
                return "HAND_L_04";
            case BodySlotType.HAND_R_01:
                return "HAND_R_01";
            case BodySlotType.HAND_R_02:
                return "HAND_R_02";
            case BodySlotType.HAND_R_03:
                return "HAND_R_03";
            case BodySlotType.HAND_R_04:
                return "HAND_R_04";
            case BodySlotType.UPPERBODY_01:
                return "UPPERBODY_01";
            case BodySlotType.UPPERBODY_02:
                return "UPPERBODY_02";
            case BodySlotType.UPPERBODY_03:
                return "UPPERBODY_03";
            case BodySlotType.UPPERBODY_04:
                return "UPPERBODY_04";
            case BodySlotType.UPPERBODY_05:
                return "UPPERBODY_05";
            case BodySlotType.UPPERBODY_06:
                return "UPPERBODY_06";
            case BodySlotType.HEAD:
                return "HEAD";
        }

        return null;
    }
}
/// <summary>
/// Per-wear state of one render data: the clone renderers made for the character and the per-slot
/// overrides, where a null renderer means the slot shows nothing.
/// </summary>
[Serializable]
public class DressedItemRenderData
{
    public ClothItemRenderData renderData;
    public List<SkinnedMeshRenderer> meshRenderers = new List<SkinnedMeshRenderer>();
    public List<SlotTypeToBodyPart> slotTypeToBodyParts = new List<SlotTypeToBodyPart>();
    
    public DressedItemRenderData(ClothItemRenderData renderData)
    {
        this.renderData = renderData;
    }
}
/// <summary>
/// Records everything one PutOnClothItem created, so take-off can undo it. addedBones includes
/// grafted bones first created by other items that this item also claims.
/// </summary>
[Serializable]
public class DressedClothItem
{
    public ClothItem clothItem;
    public List<DressedItemRenderData> dressedRenderDatas = new List<DressedItemRenderData>();
    public List<Transform> addedBones = new List<Transform>();

    public DressedClothItem(ClothItem clothItem)
    {
        this.clothItem = clothItem;
    }
}
