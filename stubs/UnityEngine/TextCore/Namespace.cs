// Stand-in for UnityEngine: the UnityEngine.TextCore namespace, which the files only name in a using; none of its types is called.
namespace UnityEngine.TextCore
{
    internal static class Namespace
    {
    }
}
