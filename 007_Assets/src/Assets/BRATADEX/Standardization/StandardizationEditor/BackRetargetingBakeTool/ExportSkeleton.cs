/*
 * A component holding only a BonesMapping reference; it has no methods.
 */
using UnityEngine;

public class ExportSkeleton : MonoBehaviour
{
	public BonesMapping bonesMapping;
}
