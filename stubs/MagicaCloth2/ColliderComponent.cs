// Stand-in for Magica Cloth 2: cloth colliders; they keep their enabled state and collide with nothing.
using UnityEngine;

namespace MagicaCloth2
{
    public abstract class ColliderComponent : MonoBehaviour
    {
    }

    public class MagicaSphereCollider : ColliderComponent
    {
    }
}
