// Stand-in for UnityEngine: render targets that keep their descriptor; nothing is drawn into them.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
            depthStencilFormat = GraphicsFormat.None;
            msaaSamples = 1;
            sRGB = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public bool sRGB { get; set; }
    }

    public class RenderTexture : Texture
    {
        private bool created;
        private RenderTextureDescriptor desc;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
        }

        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public static RenderTexture active { get; set; }

        public RenderTextureDescriptor descriptor
        {
            get => desc;
            set
            {
                desc = value;
                base.width = value.width;
                base.height = value.height;
            }
        }

        public override int width { get => desc.width; set { desc.width = value; base.width = value; } }
        public override int height { get => desc.height; set { desc.height = value; base.height = value; } }
        public int depth { get => desc.depthBufferBits; set => desc.depthBufferBits = value; }
        public RenderTextureFormat format { get => desc.colorFormat; set => desc.colorFormat = value; }
        public int antiAliasing { get => desc.msaaSamples; set => desc.msaaSamples = value; }
        public override GraphicsFormat graphicsFormat => desc.graphicsFormat;

        public bool Create()
        {
            created = true;
            return true;
        }

        public bool IsCreated() => created;
        public void Release() => created = false;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            RenderTexture rt = new RenderTexture(width, height, depthBuffer, format);
            rt.Create();
            return rt;
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            RenderTexture rt = new RenderTexture(desc);
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }
}
