// Stand-in for UnityEngine.Animations.Rigging: rigid transform (translation, rotation) with Rigging's real composition math.
namespace UnityEngine.Animations.Rigging
{
    public struct AffineTransform
    {
        public Vector3 translation;
        public Quaternion rotation;

        public AffineTransform(Vector3 t, Quaternion r)
        {
            translation = t;
            rotation = r;
        }

        public Vector3 Transform(Vector3 p) => rotation * p + translation;

        public AffineTransform Inverse()
        {
            Quaternion invR = Quaternion.Inverse(rotation);
            return new AffineTransform(invR * -translation, invR);
        }

        public AffineTransform InverseMul(AffineTransform transform)
        {
            Quaternion invR = Quaternion.Inverse(rotation);
            return new AffineTransform(invR * (transform.translation - translation), invR * transform.rotation);
        }

        public static AffineTransform operator *(AffineTransform lhs, AffineTransform rhs) =>
            new AffineTransform(lhs.Transform(rhs.translation), lhs.rotation * rhs.rotation);

        public static AffineTransform operator *(Quaternion lhs, AffineTransform rhs) =>
            new AffineTransform(lhs * rhs.translation, lhs * rhs.rotation);

        public static AffineTransform operator *(AffineTransform lhs, Quaternion rhs) =>
            new AffineTransform(lhs.translation, lhs.rotation * rhs);
    }
}
