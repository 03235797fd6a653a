using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The legacy wardrobe (J64): cloth items re-skinned onto the character's bones, body slots and cloth layers.
public class ClothingSystemTests
{
    const int Torso = (int)BodySlotType.UPPERBODY_01;
    const int Arm = (int)BodySlotType.HAND_L_01;
    static readonly ClothLayer Outer = ClothLayer.СLOTHES + 1;

    static Material NewMaterial(string name) => new Material((Shader)null) { name = name };

    static Transform Bone(string name, Transform parent)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        return bone;
    }

    static DressableCharacter NewCharacter()
    {
        var character = new GameObject("Character").AddComponent<DressableCharacter>();
        var hips = Bone("Hips", character.transform);
        Bone("Spine", hips);
        character.rootBone = hips;
        foreach (int slot in new[] { Torso, Arm })
        {
            var part = new GameObject("Body_" + slot).AddComponent<SkinnedMeshRenderer>();
            part.transform.SetParent(character.transform, false);
            var originals = part.gameObject.AddComponent<BodyPartOriginalMaterials>();
            originals.originalMaterial = NewMaterial("Skin_" + slot);
            originals.originalMaterials = new[] { originals.originalMaterial };
            part.sharedMaterial = originals.originalMaterial;
            character.originalBodyParts[slot] = part;
        }
        return character;
    }

    // A cloth prefab skinned to its own copy of the skeleton, with an extra "Cape" bone under the spine.
    static ClothItem NewClothItem(string name, int bodySlots, ClothLayer layer, Material bodyMaterial = null)
    {
        var item = new GameObject(name).AddComponent<ClothItem>();
        var hips = Bone("Hips", item.transform);
        var spine = Bone("Spine", hips);
        var cape = Bone("Cape", spine);
        cape.gameObject.AddComponent<AdditiveBone>();
        item.rootBone = hips;
        var mesh = new GameObject(name + "Mesh").AddComponent<SkinnedMeshRenderer>();
        mesh.transform.SetParent(item.transform, false);
        mesh.rootBone = hips;
        mesh.bones = new[] { spine, cape };
        item.renderDatas.Add(new ClothItemRenderData
        {
            bodySlots = bodySlots,
            layer = layer,
            bodyMaterial = bodyMaterial,
            skinnedMeshRenderers = new List<SkinnedMeshRenderer> { mesh },
        });
        return item;
    }

    [Fact]
    public void PutOnReskinsTheClothOntoTheCharacterAndTakeOffRestoresTheBody()
    {
        UnityEngine.StandIn.Player.Reset();
        var character = NewCharacter();
        var shirtSkin = NewMaterial("ShirtSkin");
        var shirt = NewClothItem("Shirt", 1 << Torso, ClothLayer.СLOTHES, shirtSkin);
        var characterSpine = DressableCharacter.GetCharacterChildBoneByName(character.rootBone, "Spine");

        DressableCharacter.PutOnClothItem(character, shirt);

        Assert.True(character.IsDressed(shirt));
        var worn = character.dressedClothItems[0].dressedRenderDatas[0].meshRenderers[0];
        Assert.Same(characterSpine, worn.bones[0]);
        Assert.Same(characterSpine, worn.bones[1].parent);
        Assert.Equal("Cape", worn.bones[1].name);
        Assert.Same(character.rootBone, worn.rootBone);
        Assert.Same(shirtSkin, character.bodyParts[Torso].sharedMaterial);
        Assert.Equal("Skin_" + Arm, character.bodyParts[Arm].sharedMaterial.name);

        DressableCharacter.TakeOffClothItem(character, shirt);

        Assert.False(character.IsDressed(shirt));
        Assert.Null(DressableCharacter.GetCharacterChildBoneByName(characterSpine, "Cape"));
        Assert.True(worn == null);
        Assert.Equal("Skin_" + Torso, character.bodyParts[Torso].sharedMaterial.name);
    }

    public static IEnumerable<object[]> Pairs => new[]
    {
        new object[] { 1 << Torso, ClothLayer.СLOTHES, 1 << Torso, ClothLayer.СLOTHES, false }, // same slot, same layer
        new object[] { 1 << Torso, ClothLayer.СLOTHES, 1 << Torso, Outer, true },             // worn over it
        new object[] { 1 << Torso, ClothLayer.СLOTHES, 1 << Arm, ClothLayer.СLOTHES, true },  // other slot
        new object[] { 1 << Torso | 1 << Arm, ClothLayer.СLOTHES, 1 << Arm, ClothLayer.СLOTHES, false },
    };

    [Theory]
    [MemberData(nameof(Pairs))]
    public void AnItemOnTheSameSlotAndLayerReplacesTheWornOne(int slots1, ClothLayer layer1, int slots2, ClothLayer layer2, bool bothWorn)
    {
        UnityEngine.StandIn.Player.Reset();
        var character = NewCharacter();
        var first = NewClothItem("First", slots1, layer1);
        var second = NewClothItem("Second", slots2, layer2);

        DressableCharacter.PutOnClothItem(character, first);
        DressableCharacter.PutOnClothItem(character, second);

        Assert.True(character.IsDressed(second));
        Assert.Equal(bothWorn, character.IsDressed(first));

        if (bothWorn)
        {
            DressableCharacter.TakeOffClothItem(character, first);
            Assert.True(character.dressedClothItems[0].dressedRenderDatas[0].meshRenderers[0].bones[1] != null); // the shared cape stays
        }
    }

    [Theory]
    [InlineData(true, false)]  // a fully covering outer layer hides the inner meshes and keeps its own body material
    [InlineData(false, true)]  // an outer layer that does not fully cover leaves the inner layer visible
    public void AFullyCoveringOuterLayerHidesTheInnerLayer(bool outerTotalOverlaps, bool innerVisible)
    {
        UnityEngine.StandIn.Player.Reset();
        var character = NewCharacter();
        var innerSkin = NewMaterial("InnerSkin");
        var outerSkin = NewMaterial("OuterSkin");
        var inner = NewClothItem("Inner", 1 << Torso, ClothLayer.СLOTHES, innerSkin);
        var outer = NewClothItem("Outer", 1 << Torso, Outer, outerSkin);
        outer.renderDatas[0].totalOverlaps = outerTotalOverlaps;

        DressableCharacter.PutOnClothItem(character, outer);
        DressableCharacter.PutOnClothItem(character, inner);

        var innerMesh = character.dressedClothItems[1].dressedRenderDatas[0].meshRenderers[0];
        Assert.Equal(innerVisible, innerMesh.enabled);
        Assert.Same(innerVisible ? innerSkin : outerSkin, character.bodyParts[Torso].sharedMaterial);
    }

    [Fact]
    public void ABodyPartOverrideReplacesTheBodyMeshOfItsSlot()
    {
        UnityEngine.StandIn.Player.Reset();
        var character = NewCharacter();
        var sleeve = NewClothItem("Sleeve", 1 << Arm, ClothLayer.СLOTHES);
        var overrideRoot = new GameObject("SleeveBody").AddComponent<BodyPartsOverride>();
        overrideRoot.rootBone = sleeve.rootBone;
        var arm = new GameObject("ArmCut").AddComponent<SkinnedMeshRenderer>();
        arm.gameObject.AddComponent<BodyPartOriginalMaterials>();
        arm.rootBone = sleeve.rootBone;
        arm.bones = new[] { sleeve.rootBone };
        overrideRoot.slotTypeToBodyParts.Add(new SlotTypeToBodyPart(BodySlotType.HAND_L_01, arm));
        sleeve.renderDatas[0].bodyPartsOverride = overrideRoot;

        DressableCharacter.PutOnClothItem(character, sleeve);

        Assert.False(character.originalBodyParts[Arm].enabled);
        Assert.Equal("ArmCut(Clone)", character.bodyParts[Arm].name);
        Assert.Same(character.rootBone, character.bodyParts[Arm].rootBone);

        DressableCharacter.TakeOffClothItem(character, sleeve);

        Assert.True(character.originalBodyParts[Arm].enabled);
        Assert.Same(character.originalBodyParts[Arm], character.bodyParts[Arm]);

        // an override without a mesh hides the body part, so the item's body material has no body part to go on
        overrideRoot.slotTypeToBodyParts[0] = new SlotTypeToBodyPart(BodySlotType.HAND_L_01, null);
        sleeve.renderDatas[0].bodyMaterial = NewMaterial("SleeveSkin");
        DressableCharacter.PutOnClothItem(character, sleeve);
        Assert.False(character.originalBodyParts[Arm].enabled);
    }
}
