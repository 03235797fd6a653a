/*
 * Edit-mode component holding a FaceBonesController reference and two preset lists that start
 * empty; it has no methods.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class FacePresetsBuilder : MonoBehaviour
{
	public FaceBonesController faceBonesController;
	public List<FaceBonesPreset> presets = new List<FaceBonesPreset>();
	public List<FaceBonesPreset> presetsToDelete = new List<FaceBonesPreset>();
}
