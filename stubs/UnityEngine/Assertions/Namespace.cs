// Stand-in for UnityEngine: the UnityEngine.Assertions namespace, which the files only name in a using; none of its types is called.
namespace UnityEngine.Assertions
{
    internal static class Namespace
    {
    }
}
