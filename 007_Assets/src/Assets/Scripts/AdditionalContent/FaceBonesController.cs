/*
 * Keeps one FaceBonesGroup for each preset type handled here (default, nose, mouth, eyes, brows,
 * cheeks, chin and ears), each built with its type and a color. It maps a preset type either to
 * the group or to that group's bone list. GetBones and GetGroup use matching switches, so a new
 * enum member needs a field and a case in both. A value with no case falls to the default branch
 * and throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FaceBonesController : MonoBehaviour
{
    public FaceBonesGroup defaultPreset = new FaceBonesGroup(FaceBonesPresetType.DEFAULT,Color.blue);
    public FaceBonesGroup nose = new FaceBonesGroup(FaceBonesPresetType.NOSE,Color.green);
    public FaceBonesGroup mouth = new FaceBonesGroup(FaceBonesPresetType.MOUTH,Color.red);
    public FaceBonesGroup eyes = new FaceBonesGroup(FaceBonesPresetType.EYES,Color.cyan);
    public FaceBonesGroup brows = new FaceBonesGroup(FaceBonesPresetType.BROWS,Color.magenta);
    public FaceBonesGroup cheeks = new FaceBonesGroup(FaceBonesPresetType.CHEEKS,Color.yellow);
    public FaceBonesGroup chin = new FaceBonesGroup(FaceBonesPresetType.CHIN,new Color(0.5f,0.4f,1f));
    public FaceBonesGroup ears = new FaceBonesGroup(FaceBonesPresetType.EARS,new Color(0.2f,0.7f,1f));
    
    
    /// <summary>
    /// Returns the group's own List&lt;Transform&gt; by reference, not a copy, so adding or
    /// removing entries changes the group held by this component.
    /// </summary>
    public List<Transform> GetBones(FaceBonesPresetType type){
        switch (type){
            case FaceBonesPresetType.DEFAULT:
                return defaultPreset.bones;
            case FaceBonesPresetType.NOSE:
                return nose.bones;
            case FaceBonesPresetType.MOUTH:
                return mouth.bones;
            case FaceBonesPresetType.EYES:
                return eyes.bones;
            case FaceBonesPresetType.BROWS:
                return brows.bones;
            case FaceBonesPresetType.CHEEKS:
                return cheeks.bones;
            case FaceBonesPresetType.CHIN:
                return chin.bones;
            case FaceBonesPresetType.EARS:
                return ears.bones;
            default:
                throw new ArgumentException($"Invalid type {type}");
        }
    }

    /// <summary>
    /// Same type-to-field mapping as GetBones, but returns the whole group object; keep both
    /// switches in step when a preset type is added.
    /// </summary>
    public FaceBonesGroup GetGroup(FaceBonesPresetType presetType){
        switch (presetType){
            case FaceBonesPresetType.DEFAULT:
                return this.defaultPreset;
            case FaceBonesPresetType.NOSE:
                return this.nose;
            case FaceBonesPresetType.MOUTH:
                return this.mouth;
            case FaceBonesPresetType.EYES:
                return this.eyes;
            case FaceBonesPresetType.BROWS:
                return this.brows;
            case FaceBonesPresetType.CHEEKS:
                return this.cheeks;
            case FaceBonesPresetType.CHIN:
                return this.chin;
            case FaceBonesPresetType.EARS:
                return this.ears;
            default:
                throw new ArgumentException($"Invalid presetType: {presetType}");
        }
    }
}
