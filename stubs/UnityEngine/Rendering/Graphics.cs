// Stand-in for UnityEngine: immediate-mode drawing and blits are no-ops; texture copies copy Texture2D pixels.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (srcMip == 0 && dstMip == 0 && src is Texture2D from && dst is Texture2D to && from.width == to.width && from.height == to.height)
            {
                to.SetPixels32(from.GetPixels32());
            }
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Flush() { }
    }
}
