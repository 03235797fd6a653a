/*
 * Declares a class with no fields or methods, so its instances carry no data.
 */
using AnimationMath;
using UnityEngine;

public class GenerationExportData
{
}
