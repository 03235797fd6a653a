// Stand-in for UnityEngine: blits draw nothing; texture copies copy Texture2D pixels.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (srcMip == 0 && dstMip == 0 && src is Texture2D from && dst is Texture2D to && from.width == to.width && from.height == to.height)
            {
                to.SetPixels32(from.GetPixels32());
            }
        }
    }
}
