/*
 * Describes a skeleton as a flat list of bones in depth-first order, where each bone's descendants
 * follow it directly and hierarchyLevel gives its depth. Every lookup is derived from that order.
 * A parent is the nearest earlier bone with a lower level, and a subtree runs until a bone at the
 * same or a lower level appears.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

[CreateAssetMenu(fileName = "SkeletonDefinition", menuName = "Peldera/SkeletonDefinition", order = 1)]
public class SkeletonDef : ScriptableObject
{
    [System.Serializable]
    public class BoneDef
    {
        public string name;
        public int hierarchyLevel;
        public int childCount; //indirect descendants included

        public BoneDef(string name, int hierarchyLevel, int childCount)
        {
            this.name = name;
            this.hierarchyLevel = hierarchyLevel;
            this.childCount = childCount;
        }
    }

    public List<BoneDef> bones;

    //returns -1 if no parents exist
    public int GetParentIndex(int index)
    {
        // Example: levels [0, 1, 2, 2, 1] give index 3 the parent 1 and index 4 the parent 0;
        // index 0 gets -1.
        BoneDef bone = bones[index];
        for (int i = index - 1; i >= 0; i--)
        {
            if (bones[i].hierarchyLevel < bone.hierarchyLevel)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns direct children only: bones exactly one level deeper, collected until the subtree
    /// ends.
    /// </summary>
    public List<int> GetChildIndexes(int index)
    {
        BoneDef bone = bones[index];
        List<int> childIndexes = new List<int>();
        for (int i = index + 1; i < bones.Count; i++)
        {
            BoneDef b = bones[i];
            if (b.hierarchyLevel <= bone.hierarchyLevel)
            {
                return childIndexes;
            }

            if (b.hierarchyLevel - bone.hierarchyLevel == 1)
            {
                childIndexes.Add(i);
            }
        }

        return childIndexes;
    }

    /// <summary>
    /// Lists every descendant breadth-first: children, then grandchildren and so on, each level in
    /// list order. Example: levels [0, 1, 2, 1, 2] give [1, 3, 2, 4] for index 0.
    /// </summary>
    public List<int> GetChildIndexesBFS(int index)
    {
        BoneDef bone = bones[index];
        List<int> childIndexes = new List<int>();
        int childCount = 0;
        int maxHierarchyLevel = bone.hierarchyLevel;
        for (int i = index + 1; i < bones.Count; i++)
        {
            BoneDef b = bones[i];
            if (b.hierarchyLevel <= bone.hierarchyLevel)
            {
                break;
            }

            if (b.hierarchyLevel - bone.hierarchyLevel == 1)
            {
                childIndexes.Add(i);
            }

            maxHierarchyLevel = math.max(maxHierarchyLevel, b.hierarchyLevel);
            // Counts the whole subtree, which bounds the later level passes.
            childCount++;
        }

        // from level 2
        for (int level = 2; maxHierarchyLevel >= bone.hierarchyLevel + level; level++)
        {
            for (int i = index + 1; i <= index + childCount; i++)
            {
                if (bones[i].hierarchyLevel - bone.hierarchyLevel == level)
                {
                    childIndexes.Add(i);
                }
            }
        }
        return childIndexes;
    }
}
