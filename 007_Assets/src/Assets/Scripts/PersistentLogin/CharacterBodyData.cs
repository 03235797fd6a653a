/*
 * Serializable lists that pair each body Renderer with its materials; OverrideBodyPart holds only
 * a material list, with no renderer.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterBodyData : MonoBehaviour
{
    public List<BodyPart> bodyParts = new List<BodyPart>();
}

[System.Serializable]
public class BodyPart
{
    public Renderer mesh;
    public List<Material> materials = new List<Material>();
}

[System.Serializable]
public class OverrideBodyPart
{
    public List<Material> materials = new List<Material>();
}
