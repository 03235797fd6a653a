using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Xunit;

// J40 review: the evaluated character is recorded by WriteCharacterStateToReviewBufferJob and replayed by
// CharacterPlaybackAnimationJob, wired as AICharacterController wires its review mixer.
public class ReviewPlaybackTests
{
    const float Dt = 1f / 30f;

    sealed class Rig
    {
        public Transform hips, spine, leftEye, rightEye;
        public SkinnedMeshRenderer face;
        public AnimationMixerPlayable mixer;
        public NativeList<float> buffer;
        public NativeReference<float> progress;
        public int frameLength;

        // Frame f of the recorded "animation".
        public void Pose(int f)
        {
            hips.localPosition = new Vector3(0f, 1f, f * 0.1f);
            spine.localRotation = Quaternion.Euler(0f, f * 2f, 0f);
            leftEye.localRotation = Quaternion.Euler(f, 0f, 0f);
            rightEye.localRotation = Quaternion.Euler(0f, 0f, f);
            face.SetBlendShapeWeight(0, f);
            face.SetBlendShapeWeight(2, 2f * f);
        }
    }

    static Rig Build(bool hasBlendShapes, bool hasValidEyes, int windowSeconds)
    {
        UnityEngine.StandIn.Player.Reset();
        var rig = new Rig();
        var character = new GameObject("Character");
        var animator = character.AddComponent<Animator>();
        rig.hips = new GameObject("hips").transform;
        rig.hips.SetParent(character.transform);
        rig.spine = new GameObject("spine").transform;
        rig.spine.SetParent(rig.hips);
        rig.spine.localPosition = new Vector3(0f, 0.5f, 0f);
        rig.leftEye = new GameObject("eye_l").transform;
        rig.leftEye.SetParent(rig.spine);
        rig.rightEye = new GameObject("eye_r").transform;
        rig.rightEye.SetParent(rig.spine);

        var mesh = new Mesh();
        foreach (string shape in new[] { "eyeBlinkLeft", "jawOpen", "mouthClose" })
        {
            mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], null, null);
        }
        var faceObject = new GameObject("face");
        faceObject.transform.SetParent(character.transform);
        rig.face = faceObject.AddComponent<SkinnedMeshRenderer>();
        rig.face.sharedMesh = mesh;

        var targets = new NativeArray<TransformStreamHandle>(2, Allocator.Persistent);
        targets[0] = animator.BindStreamTransform(rig.hips);
        targets[1] = animator.BindStreamTransform(rig.spine);
        var handles = new NativeArray<PropertyStreamHandle>(3, Allocator.Persistent);
        for (int i = 0; i < 3; i++)
        {
            handles[i] = animator.BindStreamProperty(rig.face.transform, typeof(SkinnedMeshRenderer), "blendShape." + mesh.GetBlendShapeName(i));
        }
        // buffer slot j -> mesh shape mapping[j]
        var mapping = new NativeArray<int>(new[] { 2, 0 }, Allocator.Persistent);
        rig.buffer = new NativeList<float>(64, Allocator.Persistent);
        rig.progress = new NativeReference<float>(-1f, Allocator.Persistent);

        var graph = PlayableGraph.Create();
        var output = AnimationPlayableOutput.Create(graph, "output", animator);
        var writer = new WriteCharacterStateToReviewBufferJob
        {
            reviewBuffer = rig.buffer,
            targets = targets,
            time = new NativeReference<float>(0f, Allocator.Persistent),
            playbackBufferTimeLengthInSec = windowSeconds,
            blendShapesHandles = handles,
            blendShapeMapping = mapping,
            hasBlendShapes = hasBlendShapes,
            leftEye = animator.BindStreamTransform(rig.leftEye),
            rightEye = animator.BindStreamTransform(rig.rightEye),
            hasValidEyes = hasValidEyes,
        };
        var player = new CharacterPlaybackAnimationJob
        {
            playbackProgress = rig.progress,
            targets = targets,
            reviewBuffer = rig.buffer,
            playbackBufferTimeLengthInSec = windowSeconds,
            blendShapesHandles = handles,
            blendShapeMapping = mapping,
            hasBlendShapes = hasBlendShapes,
            leftEye = writer.leftEye,
            rightEye = writer.rightEye,
            hasValidEyes = hasValidEyes,
        };
        rig.frameLength = WriteCharacterStateToReviewBufferJob.GetFrameLength(targets.Length, mapping.Length, hasValidEyes);
        rig.mixer = AnimationMixerPlayable.Create(graph, 2);
        graph.Connect(AnimationScriptPlayable.Create(graph, writer), 0, rig.mixer, 0);
        graph.Connect(AnimationScriptPlayable.Create(graph, player), 0, rig.mixer, 1);
        rig.mixer.SetInputWeight(0, 1f);
        rig.mixer.SetInputWeight(1, 0f);
        output.SetSourcePlayable(rig.mixer);
        graph.Play();
        return rig;
    }

    static void Record(Rig rig, int frames)
    {
        for (int f = 0; f < frames; f++)
        {
            rig.Pose(f);
            UnityEngine.StandIn.Player.Frame(Dt);
        }
    }

    static void Replay(Rig rig, float progress)
    {
        rig.mixer.SetInputWeight(0, 0f);
        rig.mixer.SetInputWeight(1, 1f);
        rig.progress.Value = progress;
        rig.Pose(1000); // the live pose the replay must replace
        UnityEngine.StandIn.Player.Frame(Dt);
    }

    static void Near(float expected, float actual) => Assert.True(Mathf.Abs(expected - actual) < 1e-3f, $"{expected} != {actual}");

    static void Near(Quaternion expected, Quaternion actual) => Assert.True(Quaternion.Angle(expected, actual) < 0.05f, $"{expected.eulerAngles} != {actual.eulerAngles}");

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)] // blend-shape slots are still in the frame; the eyes must not be read from them
    [InlineData(true, false)]
    public void ReplayRestoresTheRecordedPoseBetweenFrames(bool hasBlendShapes, bool hasValidEyes)
    {
        Rig rig = Build(hasBlendShapes, hasValidEyes, 60);
        Record(rig, 31); // times 0 .. 1 s

        Assert.Equal(31 * rig.frameLength, rig.buffer.Length);
        Replay(rig, 0.25f); // 0.25 s: halfway between frames 7 and 8

        Near(0.75f, rig.hips.localPosition.z);
        Near(Quaternion.Euler(0f, 15f, 0f), rig.spine.localRotation);
        if (hasValidEyes)
        {
            Near(Quaternion.Euler(7.5f, 0f, 0f), rig.leftEye.localRotation);
            Near(Quaternion.Euler(0f, 0f, 7.5f), rig.rightEye.localRotation);
        }
        if (hasBlendShapes)
        {
            Near(7.5f, rig.face.GetBlendShapeWeight(0));
            Near(15f, rig.face.GetBlendShapeWeight(2));
        }
        else
        {
            Near(1000f, rig.face.GetBlendShapeWeight(0));
        }
    }

    [Fact]
    public void RecordingKeepsOnlyTheWindowAndReplayStartsAtItsBeginning()
    {
        Rig rig = Build(true, true, 1);
        Record(rig, 76); // 2.5 s at 30 fps

        float first = rig.buffer[0];
        float last = rig.buffer[rig.buffer.Length - rig.frameLength];
        Near(2.5f, last);
        Assert.InRange(last - first, 1f - 1e-4f, 1f + Dt);
        Assert.Equal(0, rig.buffer.Length % rig.frameLength);

        Replay(rig, 0f); // 1.5 s ago is frame 45
        Near(4.5f, rig.hips.localPosition.z);
    }
}
