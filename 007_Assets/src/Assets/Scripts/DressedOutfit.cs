/*
 * Records what one PutOn created for a worn outfit, so TakeOff can destroy or undo exactly that:
 * instanced renderers, added bones, cloth and VFX roots, timeline copies, the color controller
 * copy and blendshape object, plus override and hair-hiding flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;


[Serializable]
public class DressedOutfit
{
    public DressedOutfit(Outfit outfit)
    {
        this.outfit = outfit;
    }

    public Outfit outfit;
    public Transform magicaRoot;
    public Transform vfxRoot;
    public List<SkinnedMeshRenderer> meshRenderers = new List<SkinnedMeshRenderer>();
    public List<Transform> addedBones = new List<Transform>();
    public List<PlayableDirector> timelines = new List<PlayableDirector>();
    public OutfitColorController outfitColorController;
    public bool overrideBodyMaterials;
    public bool hideHairRequired;
    public GameObject correctiveBlendshapesRoot;
}
