// Stand-in for UnityEngine: textures keep size, format, settings and (Texture2D) pixel data in memory.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, RFloat = 18, RGBAFloat = 20, RGBAHalf = 17, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, BGRA32 = 20, ARGBFloat = 11, RFloat = 14, R8 = 16, DefaultHDR = 9 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain, linear, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            format = textureFormat;
            Resize(width, height, mipChain);
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture => white ??= Filled(new Color32(255, 255, 255, 255));

        private static Texture2D Filled(Color32 c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Array.Fill(t.pixels, c);
            return t;
        }

        private void Resize(int w, int h, bool mipChain)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
            int mips = 1;
            for (int s = Math.Max(w, h); mipChain && s > 1; s >>= 1)
            {
                mips++;
            }
            mipmapCount = mips;
        }

        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
            {
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 0);
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        public void LoadRawTextureData(byte[] data)
        {
            int stride = format == TextureFormat.RGB24 ? 3 : 4;
            for (int i = 0; i < pixels.Length && (i + 1) * stride <= data.Length; i++)
            {
                int o = i * stride;
                pixels[i] = format == TextureFormat.ARGB32
                    ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o])
                    : format == TextureFormat.BGRA32
                        ? new Color32(data[o + 2], data[o + 1], data[o], data[o + 3])
                        : new Color32(data[o], data[o + 1], data[o + 2], stride == 4 ? data[o + 3] : (byte)255);
            }
        }

        internal void LoadSize(int w, int h) => Resize(w, h, mipmapCount > 1);
        internal Color32[] RawPixels => pixels;
    }

}
