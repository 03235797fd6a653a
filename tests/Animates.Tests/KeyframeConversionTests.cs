using System.Linq;
using UnityEngine;
using Xunit;

// The pose exchanged with the animation generator (J10, J11, J36, J51): Unity buffer frames <-> 427-float keyframes.
public class KeyframeConversionTests
{
    [Fact]
    public void AKnownPoseRoundTripsThroughTheGeneratorKeyframes()
    {
        int length = AnimationGeneratorDataConverter.GetAIKeyframeLength();
        Assert.Equal(61 * 3 + 61 * 4, length);

        // two frames; the second is the known pose: root at (0.1, 0.9, -0.2), joint j turned j degrees about a tilted axis
        var positions = new float[] { 9, 9, 9, 0.1f, 0.9f, -0.2f };
        var rotations = new float[2 * 244];
        for (int j = 0; j < 61; j++)
        {
            Quaternion q = Quaternion.AngleAxis(j, new Vector3(1, 2, 3).normalized);
            rotations[244 + j * 4] = q.x; rotations[244 + j * 4 + 1] = q.y; rotations[244 + j * 4 + 2] = q.z; rotations[244 + j * 4 + 3] = q.w;
        }
        float[] offsets = Enumerable.Range(0, 61 * 3).Select(i => i * 0.01f).ToArray();

        var keyframes = new float[3 * length];
        AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(positions, rotations, offsets, 1, 3, 244, keyframes, 2);

        // generator layout: joint positions (root moves, the others sit at their binding offsets), then wxyz rotations
        int k = 2 * length;
        Assert.Equal(new[] { 0.1f, 0.9f, -0.2f }, keyframes.Skip(k).Take(3));
        Assert.Equal(offsets.Skip(3), keyframes.Skip(k + 3).Take(180));
        Quaternion joint7 = Quaternion.AngleAxis(7, new Vector3(1, 2, 3).normalized);
        Assert.Equal(new[] { joint7.w, joint7.x, joint7.y, joint7.z }, keyframes.Skip(k + 183 + 7 * 4).Take(4));

        AnimationGeneratorDataConverter.ConvertGeneratedAnimation(keyframes, keyframes.Length,
            out float[] outPositions, out float[] outRotations, out int frameCount);
        Assert.Equal(3, frameCount);
        Assert.Equal(positions.Skip(3), outPositions.Skip(6).Take(3));
        Assert.Equal(rotations.Skip(244), outRotations.Skip(2 * 244).Take(244));
    }
}
