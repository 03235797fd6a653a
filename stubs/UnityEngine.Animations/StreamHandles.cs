// Stand-in for UnityEngine.Animations: stream and scene handles reading and writing the bound Transforms and blend-shape weights.
namespace UnityEngine.Animations
{
    public struct TransformStreamHandle
    {
        internal int m_Id;

        Transform t => AnimationBindings.GetTransform(m_Id);

        public bool IsValid(AnimationStream stream) => m_Id != 0;
        public bool IsResolved(AnimationStream stream) => m_Id != 0;

        public void Resolve(AnimationStream stream)
        {
        }

        public Vector3 GetPosition(AnimationStream stream) => t.position;
        public void SetPosition(AnimationStream stream, Vector3 position) => t.position = position;
        public Quaternion GetRotation(AnimationStream stream) => t.rotation;
        public void SetRotation(AnimationStream stream, Quaternion rotation) => t.rotation = rotation;
        public Vector3 GetLocalPosition(AnimationStream stream) => t.localPosition;
        public void SetLocalPosition(AnimationStream stream, Vector3 position) => t.localPosition = position;
        public Quaternion GetLocalRotation(AnimationStream stream) => t.localRotation;
        public void SetLocalRotation(AnimationStream stream, Quaternion rotation) => t.localRotation = rotation;
        public void SetLocalScale(AnimationStream stream, Vector3 scale) => t.localScale = scale;
        public Matrix4x4 GetLocalToWorldMatrix(AnimationStream stream) => t.localToWorldMatrix;
        public Matrix4x4 GetLocalToParentMatrix(AnimationStream stream) => Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
    }

    public struct TransformSceneHandle
    {
        internal int m_Id;

        Transform t => AnimationBindings.GetTransform(m_Id);

        public Vector3 GetPosition(AnimationStream stream) => t.position;
        public Quaternion GetRotation(AnimationStream stream) => t.rotation;
    }

    public struct PropertyStreamHandle
    {
        internal int m_Id;

        public float GetFloat(AnimationStream stream) => AnimationBindings.GetProperty(m_Id).Get();
        public void SetFloat(AnimationStream stream, float value) => AnimationBindings.GetProperty(m_Id).Set(value);
    }

    public static class AnimatorJobExtensions
    {
        public static TransformStreamHandle BindStreamTransform(this Animator animator, Transform transform)
        {
            if (!(transform is null))
            {
                animator.defaultPose.TryAdd(transform, (transform.localPosition, transform.localRotation, transform.localScale));
            }
            return new TransformStreamHandle { m_Id = AnimationBindings.BindTransform(transform) };
        }

        public static PropertyStreamHandle BindStreamProperty(this Animator animator, Transform transform, System.Type type, string property)
        {
            return new PropertyStreamHandle { m_Id = AnimationBindings.BindProperty(transform, type, property) };
        }

        public static TransformSceneHandle BindSceneTransform(this Animator animator, Transform transform)
        {
            return new TransformSceneHandle { m_Id = AnimationBindings.BindTransform(transform) };
        }
    }
}
