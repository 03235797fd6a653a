// Stand-in for Magica Cloth 2: a wind zone that keeps its strength, turbulence and direction.
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaWindZone : MonoBehaviour
    {
        public enum Mode
        {
            GlobalDirection = 0,
            SphereDirection = 1,
            BoxDirection = 2,
            SphereRadial = 10
        }

        public Mode mode = Mode.GlobalDirection;
        public float main = 5f;
        public float turbulence = 1f;
        public float directionAngleX;
        public float directionAngleY;

        public bool IsDirection()
        {
            return mode != Mode.SphereRadial;
        }

        public void SetWindDirection(Vector3 dir, bool local = false)
        {
            Vector3 d = local ? dir : transform.InverseTransformDirection(dir);
            if (d.sqrMagnitude < 1e-12f)
            {
                return;
            }
            d = d.normalized;
            directionAngleX = Mathf.Asin(Mathf.Clamp(-d.y, -1f, 1f)) * Mathf.Rad2Deg;
            directionAngleY = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }
    }
}
