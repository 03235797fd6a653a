using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace UI.WebUI
{
    /// <summary>
    /// The monitors and JPEG shots of them (GDI + GDI+). It runs on worker threads,
    /// so it touches no Unity API.
    /// </summary>
    public static class DisplayCapture
    {
        public struct Display
        {
            public string id;       // device name, e.g. \\.\DISPLAY1
            public bool primary;
            public RectInt rect;    // physical px, virtual-screen coordinates
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int left, top, right, bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GdiplusStartupInput { public uint GdiplusVersion; public IntPtr DebugEventCallback; public int SuppressBackgroundThread; public int SuppressExternalCodecs; }

        private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data);

        private const uint MONITORINFOF_PRIMARY = 1;
        private const uint SRCCOPY = 0x00CC0020;
        private const uint CAPTUREBLT = 0x40000000;
        private const int HALFTONE = 4;
        private static readonly Guid JpegEncoder = new Guid("557CF401-1A04-11D3-9A73-0000F81EF32E");
        private static readonly Guid EncoderQuality = new Guid("1D5BE4B5-FA4A-452D-9CDD-5DB35105E7EB");

        [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")] private static extern bool StretchBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int sw, int sh, uint rop);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("ole32.dll")] private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease, out IntPtr stream);
        [DllImport("gdiplus.dll")] private static extern int GdiplusStartup(out IntPtr token, ref GdiplusStartupInput input, IntPtr output);
        [DllImport("gdiplus.dll")] private static extern int GdipCreateBitmapFromHBITMAP(IntPtr hbm, IntPtr palette, out IntPtr bitmap);
        [DllImport("gdiplus.dll")] private static extern int GdipSaveImageToStream(IntPtr image, IntPtr stream, ref Guid encoder, IntPtr parameters);
        [DllImport("gdiplus.dll")] private static extern int GdipDisposeImage(IntPtr image);

        private static readonly object gdiplusLock = new object();
        private static IntPtr gdiplusToken;

        public static List<Display> Enumerate()
        {
            var displays = new List<Display>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr hdc, ref RECT r, IntPtr data) =>
            {
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    var m = info.rcMonitor;
                    displays.Add(new Display
                    {
                        id = info.szDevice,
                        primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                        rect = new RectInt(m.left, m.top, m.right - m.left, m.bottom - m.top)
                    });
                }
                return true;
            }, IntPtr.Zero);
            return displays;
        }

        public static bool TryFind(string id, out Display display)
        {
            display = default;
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var d in Enumerate())
            {
                if (d.id != id) continue;
                display = d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A JPEG of the screen area, scaled down to fit width x height (aspect kept, never
        /// scaled up); null on failure.
        /// </summary>
        public static byte[] CaptureJpeg(RectInt rect, int width, int height, int quality)
        {
            if (rect.width <= 0 || rect.height <= 0 || width <= 0 || height <= 0) return null;
            float scale = Math.Min(1f, Math.Min((float)width / rect.width, (float)height / rect.height));
            int w = Math.Max(1, (int)Math.Round(rect.width * scale));
            int h = Math.Max(1, (int)Math.Round(rect.height * scale));

            IntPtr screen = GetDC(IntPtr.Zero);
            IntPtr mem = CreateCompatibleDC(screen);
            IntPtr bmp = CreateCompatibleBitmap(screen, w, h);
            IntPtr old = SelectObject(mem, bmp);
            try
            {
                SetStretchBltMode(mem, HALFTONE);
                bool ok = StretchBlt(mem, 0, 0, w, h, screen, rect.x, rect.y, rect.width, rect.height, SRCCOPY | CAPTUREBLT);
                SelectObject(mem, old);
                return ok ? EncodeJpeg(bmp, quality) : null;
            }
            finally
            {
                SelectObject(mem, old);
                DeleteObject(bmp);
                DeleteDC(mem);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        private static unsafe byte[] EncodeJpeg(IntPtr hbitmap, int quality)
        {
            lock (gdiplusLock)
            {
                if (gdiplusToken == IntPtr.Zero)
                {
                    var input = new GdiplusStartupInput { GdiplusVersion = 1 };
                    if (GdiplusStartup(out gdiplusToken, ref input, IntPtr.Zero) != 0) return null;
                }
            }
            if (GdipCreateBitmapFromHBITMAP(hbitmap, IntPtr.Zero, out var image) != 0) return null;

            // EncoderParameters { UINT Count; EncoderParameter { GUID; ULONG count; ULONG type; void* value } }
            int offset = IntPtr.Size; // the parameter is pointer-aligned
            IntPtr parameters = Marshal.AllocHGlobal(offset + 16 + 8 + IntPtr.Size);
            IntPtr value = Marshal.AllocHGlobal(4);
            try
            {
                Marshal.WriteInt32(value, Math.Max(0, Math.Min(100, quality)));
                Marshal.WriteInt32(parameters, 1);
                Marshal.StructureToPtr(EncoderQuality, parameters + offset, false);
                Marshal.WriteInt32(parameters, offset + 16, 1);
                Marshal.WriteInt32(parameters, offset + 20, 4); // EncoderParameterValueTypeLong
                Marshal.WriteIntPtr(parameters, offset + 24, value);

                if (CreateStreamOnHGlobal(IntPtr.Zero, true, out var stream) != 0) return null;
                try
                {
                    var encoder = JpegEncoder;
                    if (GdipSaveImageToStream(image, stream, ref encoder, parameters) != 0) return null;
                    // IStream through its vtable (Seek = 5, Read = 3): flat calls, no COM marshalling.
                    long size;
                    var vtable = *(IntPtr**)stream;
                    ((delegate* unmanaged<IntPtr, long, int, long*, int>)vtable[5])(stream, 0, 2, &size); // STREAM_SEEK_END
                    ((delegate* unmanaged<IntPtr, long, int, long*, int>)vtable[5])(stream, 0, 0, null);
                    var bytes = new byte[size];
                    fixed (byte* p = bytes) ((delegate* unmanaged<IntPtr, byte*, int, int*, int>)vtable[3])(stream, p, bytes.Length, null);
                    return bytes;
                }
                finally
                {
                    Marshal.Release(stream);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(value);
                Marshal.FreeHGlobal(parameters);
                GdipDisposeImage(image);
            }
        }
    }
}
