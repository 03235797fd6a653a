using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Exports generated animation as files: the body as BVH (read back by BvhAnimation) and the face as
/// a blendshape CSV (read back by BufferParsingUtil.LoadBlendShapesData).
/// </summary>
public static class RuntimeAnimationExportUtility
{
    /// <summary>
    /// The buffers carry no skeleton, so every joint is written under the root in buffer order, named as the
    /// skeleton names its bones (BoneTypeObtebex in lower case: "pelvis_translation", "spine_01" …, the names
    /// BvhAnimation looks up on replay), with its local rotation; only the root has a translation.
    /// Rotations are ZXY Euler angles (q = Rz·Rx·Ry, as BvhAnimation composes them), positions in centimetres, both
    /// to 0.001: the float way from angles to a quaternion and back moves the last digits, so a replay writes the same.
    /// </summary>
    public static string ExportToBVH(AIAnimationData data)
    {
        int positionsFrameLength = CharacterAnimationData.POSITIONS_FRAME_LENGTH;
        int rotationsFrameLength = CharacterAnimationData.ROTATIONS_FRAME_LENGTH;
        int jointCount = rotationsFrameLength / 4;
        CultureInfo inv = CultureInfo.InvariantCulture;
        const string digits = "0.###";

        StringBuilder bvh = new StringBuilder();
        bvh.Append("HIERARCHY\nROOT ").Append(JointName(0)).Append("\n{\n\tOFFSET 0 0 0\n")
            .Append("\tCHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation\n");
        for (int joint = 1; joint < jointCount; joint++)
        {
            bvh.Append("\tJOINT ").Append(JointName(joint)).Append("\n\t{\n\t\tOFFSET 0 0 0\n")
                .Append("\t\tCHANNELS 3 Zrotation Xrotation Yrotation\n")
                .Append("\t\tEnd Site\n\t\t{\n\t\t\tOFFSET 0 0 0\n\t\t}\n\t}\n");
        }
        bvh.Append("}\nMOTION\nFrames: ").Append(data.framesCount.ToString(inv)).Append('\n')
            .Append("Frame Time: ").Append((1.0 / CharacterAnimationData.FPS).ToString("0.########", inv)).Append('\n');

        for (int frame = 0; frame < data.framesCount; frame++)
        {
            int position = frame * positionsFrameLength;
            for (int axis = 0; axis < 3; axis++)
            {
                bvh.Append((data.positions[position + axis] * 100f).ToString(digits, inv)).Append(' ');
            }
            for (int joint = 0; joint < jointCount; joint++)
            {
                int r = frame * rotationsFrameLength + joint * 4;
                ToEulerZXY(new Quaternion(data.rotations[r], data.rotations[r + 1], data.rotations[r + 2], data.rotations[r + 3]),
                    out float x, out float y, out float z);
                bvh.Append(z.ToString(digits, inv)).Append(' ').Append(x.ToString(digits, inv)).Append(' ').Append(y.ToString(digits, inv));
                bvh.Append(joint + 1 < jointCount ? ' ' : '\n');
            }
        }
        return bvh.ToString();
    }

    private static string JointName(int joint) => ((BoneTypeObtebex)joint).ToString().ToLowerInvariant();

    /// <summary>Angles in degrees with q = Rz(z)·Rx(x)·Ry(y).</summary>
    private static void ToEulerZXY(Quaternion q, out float x, out float y, out float z)
    {
        float m01 = 2f * (q.x * q.y - q.z * q.w);
        float m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
        float m20 = 2f * (q.x * q.z - q.y * q.w);
        float m21 = 2f * (q.y * q.z + q.x * q.w);
        float m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
        x = Mathf.Asin(Mathf.Clamp(m21, -1f, 1f));
        if (Mathf.Abs(m21) < 0.9999f)
        {
            y = Mathf.Atan2(-m20, m22);
            z = Mathf.Atan2(-m01, m11);
        }
        else
        {
            // gimbal lock: the whole turn about the vertical goes to z
            float m00 = 1f - 2f * (q.y * q.y + q.z * q.z);
            float m10 = 2f * (q.x * q.y + q.z * q.w);
            y = 0f;
            z = Mathf.Atan2(m10, m00);
        }
        x *= Mathf.Rad2Deg;
        y *= Mathf.Rad2Deg;
        z *= Mathf.Rad2Deg;
    }

    /// <summary>
    /// One row per frame, one column per canonical blendshape, headed by the face mesh's name of the
    /// blendshape the mapping assigns to it.
    /// </summary>
    public static string ExportBlendshapes(AIBlendShapesData data, SkinnedMeshRenderer face, List<int> mapping)
    {
        int count = CharacterAnimationData.BLEND_SHAPES_COUNT;
        Mesh mesh = face != null ? face.sharedMesh : null;
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder csv = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            int meshIndex = mapping != null && i < mapping.Count ? mapping[i] : -1;
            if (mesh == null || meshIndex < 0 || meshIndex >= mesh.blendShapeCount)
            {
                throw new ArgumentException($"Blendshape {i} has no face mesh blendshape to name its column.");
            }
            csv.Append(mesh.GetBlendShapeName(meshIndex)).Append(i + 1 < count ? ',' : '\n');
        }
        for (int frame = 0; frame < data.frameCount; frame++)
        {
            for (int i = 0; i < count; i++)
            {
                csv.Append(data.weights[frame * count + i].ToString("R", inv)).Append(i + 1 < count ? ',' : '\n');
            }
        }
        return csv.ToString();
    }
}
