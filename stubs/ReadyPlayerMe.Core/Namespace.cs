// Stand-in for Ready Player Me: the ReadyPlayerMe.Core namespace, which the files only name in a using (GAPS.md §4.8); no type of it is used.
namespace ReadyPlayerMe.Core
{
    internal static class Namespace
    {
    }
}
