using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace UI.WebUI
{
    /// <summary>Desktop capture of a screen area (GDI), as JPEG.</summary>
    public static class WebUIScreenshot
    {
        /// <summary>The area in physical desktop pixels; null when the capture fails.</summary>
        public static byte[] CaptureJpeg(RectInt physicalRect, int quality)
        {
            int w = physicalRect.width, h = physicalRect.height;
            if (w <= 0 || h <= 0) return null;
            IntPtr screenDc = IntPtr.Zero, memDc = IntPtr.Zero, bitmap = IntPtr.Zero;
            try
            {
                screenDc = GetDC(IntPtr.Zero);
                memDc = CreateCompatibleDC(screenDc);
                bitmap = CreateCompatibleBitmap(screenDc, w, h);
                IntPtr old = SelectObject(memDc, bitmap);
                bool copied = BitBlt(memDc, 0, 0, w, h, screenDc, physicalRect.x, physicalRect.y, SRCCOPY | CAPTUREBLT);
                SelectObject(memDc, old);
                if (!copied) return null;

                // Positive height: bottom-up rows, the order of Unity textures.
                var info = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = h, biPlanes = 1, biBitCount = 32 };
                var bgra = new byte[w * h * 4];
                if (GetDIBits(memDc, bitmap, 0, (uint)h, bgra, ref info, 0) != h) return null;

                var pixels = new Color32[w * h];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4], 255);
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels32(pixels);
                tex.Apply();
                byte[] jpeg = tex.EncodeToJPG(quality);
                UnityEngine.Object.Destroy(tex);
                return jpeg;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[WebUIScreenshot] capture failed: {e.Message}");
                return null;
            }
            finally
            {
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memDc != IntPtr.Zero) DeleteDC(memDc);
                if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        const uint SRCCOPY = 0x00CC0020;
        const uint CAPTUREBLT = 0x40000000;

        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
        [DllImport("gdi32.dll")] static extern int GetDIBits(IntPtr hdc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
    }
}
