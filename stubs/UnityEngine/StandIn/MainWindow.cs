// Stand-in for UnityEngine: the Windows player's main window (class UnityWndClass, the product's title, the screen's size), made through user32.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine.StandIn
{
    internal static class MainWindow
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSEX
        {
            public uint cbSize, style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            public string lpszMenuName, lpszClassName;
            public IntPtr hIconSm;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(int exStyle, string className, string name, int style, int x, int y, int w, int h,
            IntPtr parent, IntPtr menu, IntPtr hInstance, IntPtr param);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);

        const int WS_POPUP_VISIBLE = unchecked((int)0x90000000);
        const uint SWP_SHOWWINDOW = 0x40;

        static IntPtr handle;

        // One window for the process, as the player has; a later boot shows it again at the screen's size.
        internal static void Open()
        {
            if (handle == IntPtr.Zero)
            {
                var wc = new WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = NativeLibrary.GetExport(NativeLibrary.Load("user32.dll", typeof(MainWindow).Assembly, null), "DefWindowProcW"),
                    lpszClassName = "UnityWndClass",
                };
                RegisterClassEx(ref wc);
                handle = CreateWindowEx(0, "UnityWndClass", Application.productName, WS_POPUP_VISIBLE, 0, 0, Screen.width, Screen.height,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            SetWindowPos(handle, IntPtr.Zero, 0, 0, Screen.width, Screen.height, SWP_SHOWWINDOW);
        }
    }
}
