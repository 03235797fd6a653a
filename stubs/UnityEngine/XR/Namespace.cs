// Stand-in for UnityEngine: the UnityEngine.XR namespace, which the files only name in a using; none of its types is called.
namespace UnityEngine.XR
{
    internal static class Namespace
    {
    }
}
