/*
 * A component holding only a list of materials; it has no methods.
 */
using System.Collections.Generic;
using UnityEngine;

public class MaterialExporter : MonoBehaviour
{
	public List<Material> materials = new List<Material>();
}
