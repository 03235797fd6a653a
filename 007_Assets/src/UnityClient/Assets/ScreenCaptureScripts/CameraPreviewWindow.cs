using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Floating native window that shows the webcam frames beside the character window
/// (docked inside its bottom-left corner in the docked layouts). Clicking its ✕ calls
/// onCloseRequested. Main thread only: the player's message pump drives its WndProc.
/// </summary>
public class CameraPreviewWindow
{
    private const string ClassName = "AniMateCameraPreview";
    private const int WidthLogical = 240;
    private const int HeightLogical = 135;
    private const int MarginLogical = 12;
    private const int CloseSizeLogical = 22;

    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint WM_PAINT = 0x000F;
    private const uint WM_ERASEBKGND = 0x0014;
    private const uint WM_LBUTTONUP = 0x0202;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PAINTSTRUCT
    {
        public IntPtr hdc;
        public int fErase;
        public int left, top, right, bottom;
        public int fRestore;
        public int fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GdiplusStartupInput { public uint GdiplusVersion; public IntPtr DebugEventCallback; public int SuppressBackgroundThread; public int SuppressExternalCodecs; }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string name, int style, int x, int y, int w, int h,
        IntPtr parent, IntPtr menu, IntPtr hInstance, IntPtr param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr hWnd, IntPtr rect, bool erase);
    [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr hWnd, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT ps);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
    [DllImport("ole32.dll")] private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease, out IntPtr stream);
    [DllImport("gdiplus.dll")] private static extern int GdiplusStartup(out IntPtr token, ref GdiplusStartupInput input, IntPtr output);
    [DllImport("gdiplus.dll")] private static extern int GdipCreateBitmapFromStream(IntPtr stream, out IntPtr bitmap);
    [DllImport("gdiplus.dll")] private static extern int GdipDisposeImage(IntPtr image);
    [DllImport("gdiplus.dll")] private static extern int GdipCreateFromHDC(IntPtr hdc, out IntPtr graphics);
    [DllImport("gdiplus.dll")] private static extern int GdipDeleteGraphics(IntPtr graphics);
    [DllImport("gdiplus.dll")] private static extern int GdipGraphicsClear(IntPtr graphics, uint argb);
    [DllImport("gdiplus.dll")] private static extern int GdipDrawImageRectI(IntPtr graphics, IntPtr image, int x, int y, int w, int h);
    [DllImport("gdiplus.dll")] private static extern int GdipCreatePen1(uint argb, float width, int unit, out IntPtr pen);
    [DllImport("gdiplus.dll")] private static extern int GdipDeletePen(IntPtr pen);
    [DllImport("gdiplus.dll")] private static extern int GdipDrawLineI(IntPtr graphics, IntPtr pen, int x1, int y1, int x2, int y2);

    /// <summary>The ✕ was clicked.</summary>
    public Action onCloseRequested;

    private static IntPtr gdiplusToken;
    private static bool classRegistered;
    private static WindowsAPI.WndProcDelegate wndProc; // one class, rooted for the process
    private static CameraPreviewWindow current;

    private IntPtr hwnd;
    private IntPtr frame;   // GDI+ bitmap of the latest JPEG
    private bool visible;
    private RectInt placed;
    private int width, height, closeSize;

    /// <summary>Creates, places and shows or hides the window; call every frame.</summary>
    public void Tick(bool wantVisible, bool dockedLayout)
    {
        if (!wantVisible)
        {
            if (visible) ShowWindow(hwnd, SW_HIDE);
            visible = false;
            return;
        }
        IntPtr main = WindowsAPI.MainHwnd;
        if (main == IntPtr.Zero || !WindowsAPI.TryGetWindowRect(main, out var owner)) return;
        if (hwnd == IntPtr.Zero && !Create(main)) return;

        float dpi = Mathf.Max(WindowsAPI.GetDpiScale(main), 1f);
        width = Mathf.RoundToInt(WidthLogical * dpi);
        height = Mathf.RoundToInt(HeightLogical * dpi);
        closeSize = Mathf.RoundToInt(CloseSizeLogical * dpi);
        int margin = Mathf.RoundToInt(MarginLogical * dpi);
        // Docked: inside the window's bottom-left corner. Otherwise: left of the window, bottom-aligned.
        var rect = dockedLayout
            ? new RectInt(owner.x + margin, owner.y + owner.height - height - margin, width, height)
            : new RectInt(owner.x - width - margin, owner.y + owner.height - height, width, height);
        if (!visible || !rect.Equals(placed))
        {
            SetWindowPos(hwnd, HWND_TOPMOST, rect.x, rect.y, rect.width, rect.height, SWP_NOACTIVATE);
            placed = rect;
        }
        if (!visible)
        {
            ShowWindow(hwnd, SW_SHOWNOACTIVATE);
            visible = true;
        }
    }

    /// <summary>Shows this webcam JPEG on the next paint.</summary>
    public unsafe void SubmitFrame(byte[] jpeg)
    {
        if (hwnd == IntPtr.Zero || jpeg == null || jpeg.Length == 0) return;
        if (CreateStreamOnHGlobal(IntPtr.Zero, true, out var stream) != 0) return;
        try
        {
            // IStream through its vtable (Write = 4, Seek = 5): flat calls, no COM marshalling.
            var vtable = *(IntPtr**)stream;
            fixed (byte* p = jpeg) ((delegate* unmanaged<IntPtr, byte*, int, int*, int>)vtable[4])(stream, p, jpeg.Length, null);
            ((delegate* unmanaged<IntPtr, long, int, long*, int>)vtable[5])(stream, 0, 0, null);
            if (GdipCreateBitmapFromStream(stream, out var bitmap) != 0) return;
            if (frame != IntPtr.Zero) GdipDisposeImage(frame);
            frame = bitmap;
        }
        finally
        {
            Marshal.Release(stream);
        }
        if (visible) InvalidateRect(hwnd, IntPtr.Zero, false);
    }

    public void Destroy()
    {
        if (hwnd != IntPtr.Zero) DestroyWindow(hwnd);
        hwnd = IntPtr.Zero;
        visible = false;
        if (frame != IntPtr.Zero) GdipDisposeImage(frame);
        frame = IntPtr.Zero;
        if (current == this) current = null;
    }

    private bool Create(IntPtr owner)
    {
        if (gdiplusToken == IntPtr.Zero)
        {
            var input = new GdiplusStartupInput { GdiplusVersion = 1 };
            GdiplusStartup(out gdiplusToken, ref input, IntPtr.Zero);
        }
        IntPtr hInstance = GetModuleHandle(null);
        if (!classRegistered)
        {
            wndProc = WndProc;
            var wc = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
                hInstance = hInstance,
                lpszClassName = ClassName
            };
            classRegistered = RegisterClassEx(ref wc) != 0;
        }
        hwnd = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, ClassName, "Camera", WS_POPUP,
            0, 0, WidthLogical, HeightLogical, owner, IntPtr.Zero, hInstance, IntPtr.Zero);
        if (hwnd == IntPtr.Zero)
        {
            Debug.LogWarning("[CameraPreview] CreateWindowEx failed.");
            return false;
        }
        current = this;
        return true;
    }

    private static IntPtr WndProc(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam)
    {
        var self = current;
        if (self != null && h == self.hwnd)
        {
            switch (msg)
            {
                case WM_ERASEBKGND:
                    return new IntPtr(1);
                case WM_PAINT:
                    self.Paint();
                    return IntPtr.Zero;
                case WM_LBUTTONUP:
                    int x = (short)(lParam.ToInt64() & 0xFFFF);
                    int y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
                    if (x >= self.width - self.closeSize && y < self.closeSize) self.onCloseRequested?.Invoke();
                    return IntPtr.Zero;
            }
        }
        return DefWindowProc(h, msg, wParam, lParam);
    }

    private void Paint()
    {
        IntPtr dc = BeginPaint(hwnd, out var ps);
        if (GdipCreateFromHDC(dc, out var g) == 0)
        {
            if (frame != IntPtr.Zero) GdipDrawImageRectI(g, frame, 0, 0, width, height);
            else GdipGraphicsClear(g, 0xFF000000);
            // ✕ in the top-right corner.
            int pad = closeSize / 4;
            if (GdipCreatePen1(0xFFFFFFFF, Mathf.Max(1f, closeSize / 10f), 2, out var pen) == 0)
            {
                GdipDrawLineI(g, pen, width - closeSize + pad, pad, width - pad, closeSize - pad);
                GdipDrawLineI(g, pen, width - pad, pad, width - closeSize + pad, closeSize - pad);
                GdipDeletePen(pen);
            }
            GdipDeleteGraphics(g);
        }
        EndPaint(hwnd, ref ps);
    }
}
