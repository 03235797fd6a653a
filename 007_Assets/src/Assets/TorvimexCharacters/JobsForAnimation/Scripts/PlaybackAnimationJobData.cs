using Unity.Collections;
using UnityEngine;

namespace Animation
{
    // Buffers owned by PlaybackAnimationJob; framePosition and frameRotations hold the last played frame
    public class PlaybackAnimationJobData
    {
        public NativeArray<float> frame1Rotations;
        public NativeArray<float> frame2Rotations;
        public NativeArray<float> frameRotations;
        public NativeReference<Vector3> framePosition;

        public void Destroy()
        {
            if (frame1Rotations.IsCreated) frame1Rotations.Dispose();
            if (frame2Rotations.IsCreated) frame2Rotations.Dispose();
            if (frameRotations.IsCreated) frameRotations.Dispose();
            if (framePosition.IsCreated) framePosition.Dispose();
        }
    }
}
