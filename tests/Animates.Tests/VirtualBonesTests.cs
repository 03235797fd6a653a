using AI;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Xunit;

// The review frames of a character without an Animator controller (AICharacterController's review branch, J40, and
// the SimpleCharacterAnimationPlayer bench, J72): PlaybackAnimationJob poses the virtual bones at the playback
// progress, VirtualBonesToCharacterBonesJob carries them onto the character bones with the per-bone AI weights.
public class VirtualBonesTests
{
    static TransformHandleDriver Driver(Transform t) => new TransformHandleDriver(
        t.localPosition, t.localRotation, t.position, t.rotation,
        t.localPosition, t.localRotation, t.position, t.rotation, Vector3.one, false);

    static VirtualBoneBindData Bind(bool drivePosition) => new VirtualBoneBindData
    {
        drivePosition = drivePosition,
        axisASourceLocalSpace = Vector3.right, axisATargetLocalSpace = Vector3.right,
        axisBSourceLocalSpace = Vector3.up, axisBTargetLocalSpace = Vector3.up,
    };

    static Transform Bone(string name, Transform parent, Vector3 localPosition)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent);
        t.localPosition = localPosition;
        return t;
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    static void Near(Quaternion expected, Quaternion actual) => Assert.True(Quaternion.Angle(expected, actual) < 0.05f, $"{expected.eulerAngles} != {actual.eulerAngles}");

    [Theory]
    [InlineData(1f)]
    [InlineData(0.5f)]
    [InlineData(0f)] // SkipBones / BonesMaskStateMachineBehaviour: the bone keeps its incoming pose
    public void PlaybackProgressPosesTheCharacterThroughTheVirtualBones(float spineWeight)
    {
        UnityEngine.StandIn.Player.Reset();
        var character = new GameObject("Character");
        var animator = character.AddComponent<Animator>();
        Transform vHips = Bone("Virtual pelvis", character.transform, new Vector3(0f, 1f, 0f));
        Transform vSpine = Bone("Virtual spine_01", vHips, new Vector3(0f, 0.5f, 0f));
        Transform cHips = Bone("pelvis", character.transform, new Vector3(0f, 1f, 0f));
        Transform cSpine = Bone("spine_01", cHips, new Vector3(0f, 0.5f, 0f));

        var drivers = new NativeArray<TransformHandleDriver>(new[] { Driver(vHips), Driver(vSpine) }, Allocator.Persistent);
        var virtualHandles = new NativeArray<TransformStreamHandle>(new[] { animator.BindStreamTransform(vHips), animator.BindStreamTransform(vSpine) }, Allocator.Persistent);
        var positions = new NativeList<float>(6, Allocator.Persistent);
        var rotations = new NativeList<float>(16, Allocator.Persistent);
        Quaternion hips1 = Quaternion.Euler(0f, 0f, 20f), spine1 = Quaternion.Euler(0f, 40f, 0f);
        foreach (float v in new[] { 0f, 1f, 0f, 0.2f, 1f, 0.4f }) positions.Add(v);
        foreach (Quaternion q in new[] { Quaternion.identity, Quaternion.identity, hips1, spine1 })
        {
            rotations.Add(q.x); rotations.Add(q.y); rotations.Add(q.z); rotations.Add(q.w);
        }
        var progress = new NativeReference<float>(-1f, Allocator.Persistent);
        var playback = new PlaybackAnimationJob
        {
            positions = positions,
            rotations = rotations,
            currentPlaybackProgress = progress,
            frame1Rotations = new NativeArray<float>(8, Allocator.Persistent),
            frame2Rotations = new NativeArray<float>(8, Allocator.Persistent),
            frameRotations = new NativeArray<float>(8, Allocator.Persistent),
            framePosition = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent),
            drivers = drivers,
            transformHandles = virtualHandles,
        };

        var boneWeights = new NativeArray<float>(61, Allocator.Persistent);
        for (int i = 0; i < boneWeights.Length; i++) boneWeights[i] = 1f;
        boneWeights[(int)BoneTypeObtebex.SPINE_01] = spineWeight;
        var resultPositions = new NativeArray<Vector3>(2, Allocator.Persistent);
        var toCharacter = new VirtualBonesToCharacterBonesJob
        {
            drivers = new NativeArray<VirtualBoneToCharacterBoneDriver>(new[]
            {
                new VirtualBoneToCharacterBoneDriver(Bind(true), virtualHandles[0], animator.BindStreamTransform(cHips), BoneTypeObtebex.PELVIS_TRANSLATION),
                new VirtualBoneToCharacterBoneDriver(Bind(false), virtualHandles[1], animator.BindStreamTransform(cSpine), BoneTypeObtebex.SPINE_01),
            }, Allocator.Persistent),
            resultPositions = resultPositions,
            boneWeights = boneWeights,
        };

        var graph = PlayableGraph.Create();
        var output = AnimationPlayableOutput.Create(graph, "output", animator);
        var characterNode = AnimationScriptPlayable.Create(graph, toCharacter);
        characterNode.AddInput(AnimationScriptPlayable.Create(graph, playback), 0, 1f);
        output.SetSourcePlayable(characterNode);
        graph.Play();

        UnityEngine.StandIn.Player.Frame(1f / 30f); // progress < 0: review off, the virtual bones stay put
        Near(new Vector3(0f, 1f, 0f), vHips.localPosition);

        progress.Value = 0.5f;
        UnityEngine.StandIn.Player.Frame(1f / 30f);

        // Foot IK reads the interpolated source frame, before the basis change.
        Near(new Vector3(0.1f, 1f, 0.2f), playback.framePosition.Value);
        Near(Quaternion.Slerp(Quaternion.identity, spine1, 0.5f), AnimationUtil.ReadQuaternion(playback.frameRotations, 4));
        AnimationUtil.ChangeBasisX(new Vector3(0.1f, 1f, 0.2f), Quaternion.Slerp(Quaternion.identity, hips1, 0.5f), out Vector3 hipsPosition, out Quaternion hipsRotation);
        Near(hipsPosition, vHips.localPosition);
        Near(hipsRotation, vHips.localRotation);

        Near(vHips.position, cHips.position);
        Near(vHips.rotation, cHips.rotation);
        Quaternion fullSpine = Quaternion.Inverse(cHips.rotation) * vSpine.rotation;
        Near(Quaternion.Slerp(Quaternion.identity, fullSpine, spineWeight), cSpine.localRotation);
        Near(cHips.position, resultPositions[0]);
        Near(cSpine.position, resultPositions[1]);
    }
}
