/*
 * Holds a list of post-process blend-shape items on a GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

public class PostProcessBlendShapesComponent : MonoBehaviour
{
    public List<PostProcessBlendShapesSettings.Item> items = new List<PostProcessBlendShapesSettings.Item>();
    
}
