// Stand-in for Ready Player Me: the ReadyPlayerMe.Core namespace, which the files only name in a using; no type of it is used.
namespace ReadyPlayerMe.Core
{
    internal static class Namespace
    {
    }
}
