// Stand-in for UnityEngine.Animations: animation jobs and the stream passed to them during graph evaluation.
namespace UnityEngine.Animations
{
    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public struct AnimationStream
    {
        internal float m_DeltaTime;
        internal bool m_Valid;

        public float deltaTime => m_DeltaTime;
        public bool isValid => m_Valid;
    }
}
