// Stand-in for UnityEngine: padding offsets for layout groups.
namespace UnityEngine
{
    public class RectOffset
    {
        public RectOffset()
        {
        }
    }
}
