/*
 * Serializable asset data: a profile is a list of rules, each pairing a driver and a driven blend
 * shape name with a mode, a symmetry flag and a remap curve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BlendShapeConstraintRule
{
    public ConstraintMode mode;

    public string driverName = "";

    public string drivenName = "";

    public bool isSymmetric = true;

    /// <summary>
    /// The default curve falls linearly from 1 at input 0 to 0 at input 1.
    /// </summary>
    public AnimationCurve remapCurve
        = AnimationCurve.Linear(0f, 1f, 1f, 0f);
}

[CreateAssetMenu(
    fileName = "BlendShapeConstraintProfile",
    menuName = "Peldera/BlendShape Constraint Profile")]
public class BlendShapeConstraintProfile : ScriptableObject
{
    public List<BlendShapeConstraintRule> rules = new List<BlendShapeConstraintRule>();
}
