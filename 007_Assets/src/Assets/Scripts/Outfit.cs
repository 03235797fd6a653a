/*
 * Describes an outfit prefab that CharacterOutfitsController reads when dressing a character:
 * renderer groups with their root bones, body material overrides, MagicaCloth and VFX roots,
 * timelines, hair hiding, RBF data and corrective bone solvers. The id field starts from
 * OutfitIdUtils.GetNewId(), is hidden in the inspector and is exposed through IHasOutfitID.
 */
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine.Assertions;
using UnityEngine.Playables;
using UnityEngine;
using UnityEngine.Rendering;

[Serializable]
public class OutfitRenderData
{
    public Transform rootBone;
    public List<SkinnedMeshRenderer> skinnedMeshRenderers = new List<SkinnedMeshRenderer>();
}

public class Outfit : MonoBehaviour, IHasOutfitID
{
    [HideInInspector]
    public string id = OutfitIdUtils.GetNewId();

    public List<OutfitRenderData> renderDatas = new List<OutfitRenderData>();

    public Color backgroundColor = Color.black;
    public bool overrideBackgroundColor;

    public List<OverrideBodyPart> overrideBodyMaterials = new List<OverrideBodyPart>();

    public VolumeProfile volumeProfile;
    public Transform magicaClothRoot;
    public Transform vfxRoot;
    public List<PlayableDirector> timelines = new List<PlayableDirector>();

    public bool hideHairRequired;

    public CharacterRBFData rbfData;

    public CorrectiveBonesSolver[] correctiveBonesSolvers;
    
    public string GetId() => id;
}
