/*
 * Holds a DressableCharacter reference and its ClothItem list; no behavior.
 */
using System.Collections.Generic;
using UnityEngine;

public class Wardrobe : MonoBehaviour
{
    public DressableCharacter dressableCharacter;
    public List<ClothItem> ClothItems = new List<ClothItem>();
}
