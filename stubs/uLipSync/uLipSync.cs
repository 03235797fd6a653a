// Stand-in for uLipSync: the lip-sync analysis component; it keeps its enabled state and analyses nothing.
using UnityEngine;

namespace uLipSync
{
    public class uLipSync : MonoBehaviour
    {
    }
}
