// Stand-in for UnityEngine: state and transition snapshots an Animator returns.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal bool m_Loop;

        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public bool loop => m_Loop;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_FullPath || hash == m_Name;
        }
    }

    public struct AnimatorTransitionInfo
    {
        internal float m_Duration;
        internal float m_NormalizedTime;

        public float duration => m_Duration;
        public float normalizedTime => m_NormalizedTime;
    }
}
