/*
 * Serializable post-process settings: each item lists blend-shape indices, a Steps or Curve mode,
 * a 0..1 min/max range, a step count of at least 1, and a curve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PostProcessBlendShapesSettings
{
	[Serializable]
	public class Item
	{
		public Mode mode;
		[Min(0)]
		public List<int> shapeIndices = new List<int>();
		[Range(0, 1)]
		public float min = 0.25f;
		[Range(0, 1)]
		public float max = 0.75f;
		[Min(1)]
		public int stepCount = 4;
		public AnimationCurve curve = AnimationCurve.Linear(0, 0, 1, 1);
	}

	public enum Mode
	{
		Steps,
		Curve,
	}

	public List<Item> items = new List<Item>();
}
