using System.Collections.Generic;
using UnityEngine;
using Xunit;

// J62: BlendShapeConstraintRemapper drives/clamps a mesh's blendshapes from the face's ARKit shapes, splitting
// symmetric rules ("eyeBlink" -> "browDown") into their Left and Right pairs.
public class BlendShapeConstraintTests
{
    static SkinnedMeshRenderer Renderer(string name, params string[] shapes)
    {
        var mesh = new Mesh();
        foreach (string shape in shapes)
        {
            mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], null, null);
        }
        var renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        return renderer;
    }

    static BlendShapeConstraintRemapper Remapper(SkinnedMeshRenderer face, SkinnedMeshRenderer target, ConstraintMode mode, string driver, string driven)
    {
        var profile = ScriptableObject.CreateInstance<BlendShapeConstraintProfile>();
        profile.rules = new List<BlendShapeConstraintRule>
        {
            // default curve: driver 0 -> 100, driver 100 -> 0
            new BlendShapeConstraintRule { mode = mode, driverName = driver, drivenName = driven, isSymmetric = true },
        };
        var remapper = new GameObject("Remapper").AddComponent<BlendShapeConstraintRemapper>();
        remapper.driverSource = face;
        remapper.targets = new[] { target };
        remapper.profile = profile;
        remapper.Refresh();
        return remapper;
    }

    [Theory]
    [InlineData(ConstraintMode.MaxClamp, 80f, 0f, 80f)]   // closed left eye caps the left brow, the open right eye allows 100
    [InlineData(ConstraintMode.MinClamp, 30f, 30f, 100f)] // the floor only raises
    [InlineData(ConstraintMode.Drive, 30f, 0f, 100f)]     // drive sets the curve value
    public void SymmetricRuleActsPerSide(ConstraintMode mode, float drivenStart, float expectedLeft, float expectedRight)
    {
        UnityEngine.StandIn.Player.Reset();
        SkinnedMeshRenderer face = Renderer("face", "ARWorldTrackingCharacterBase.eyeBlinkLeft", "ARWorldTrackingCharacterBase.eyeBlinkRight");
        SkinnedMeshRenderer brows = Renderer("brows", "browDownLeft", "browDownRight");
        Remapper(face, brows, mode, "eyeBlink", "browDown");

        face.SetBlendShapeWeight(0, 100f);
        face.SetBlendShapeWeight(1, 0f);
        brows.SetBlendShapeWeight(0, drivenStart);
        brows.SetBlendShapeWeight(1, drivenStart);
        UnityEngine.StandIn.Player.Frame(1f / 30f);

        Assert.Equal(expectedLeft, brows.GetBlendShapeWeight(0), 3);
        Assert.Equal(expectedRight, brows.GetBlendShapeWeight(1), 3);
    }

    [Fact]
    public void ArkitStemIsSplitEvenWhenAMeshHasOneSideOnly()
    {
        UnityEngine.StandIn.Player.Reset();
        SkinnedMeshRenderer face = Renderer("face", "mouthSmileLeft", "jawOpen");
        SkinnedMeshRenderer teeth = Renderer("teeth", "jawOpen");
        Remapper(face, teeth, ConstraintMode.Drive, "mouthSmile", "jawOpen");

        face.SetBlendShapeWeight(0, 0f);
        UnityEngine.StandIn.Player.Frame(1f / 30f);

        // "mouthSmile" resolves to mouthSmileLeft on the face (curve: 0 -> 100); the missing right side is skipped.
        Assert.Equal(100f, teeth.GetBlendShapeWeight(0), 3);
    }
}
