using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UI.WebUI
{
    /// <summary>
    /// P/Invoke surface of the native WebViewHost plugin (WebView2). Callbacks arrive on
    /// the plugin's thread; WebUIManager queues them to the Unity main thread.
    /// </summary>
    public static class WebViewHostPlugin
    {
        private const string DllName = "WebViewHost";

        /// <summary>A JSON message posted by a page.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void WebMessageCallback(int webviewId, string json);

        /// <summary>
        /// Window events: 1 ready, 2 navigation completed {success}, 3 blur {source}, 4 focused,
        /// 5 new window {uri}, 6 response {uri,status,headers}, 7 navigation cancelled {uri},
        /// 8 closed, 9 create failed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void EventCallback(int webviewId, int code, string detailJson);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CreateOptions
        {
            public IntPtr ownerHwnd;
            public int x;
            public int y;
            public int width;
            public int height;
            public int composition;
            public int transparentBackground;
            public int framed;
            public string title;
            public int toolWindow;
            public int noActivate;
            public int topmost;
            public int show;
            public int enableDevTools;
            public int enableDefaultContextMenus;
            public int enableZoom;
            public string url;
            public string initScript;
            public string virtualHostName;
            public string virtualHostFolder;
            public string profileName;
            public int inPrivate;
            public string watchResponsesPattern;
            public string cancelNavPattern;
        }

        /// <summary>Writes the WebView2 runtime version; 0 when no runtime is installed.</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WVH_GetRuntimeVersion(StringBuilder buffer, int capacity);

        /// <summary>Starts creating the shared environment; an HRESULT.</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WVH_Initialize(string userDataFolder, string browserArguments,
            WebMessageCallback onWebMessage, EventCallback onEvent);

        /// <summary>The calling thread's COM apartment; -1 when it is MTA.</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WVH_GetApartmentInfo();

        /// <summary>1 ready, 0 still creating, &lt;0 the failure HRESULT.</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WVH_GetEnvironmentStatus();

        /// <summary>Rebuilds the composition visuals (all when force is 1); the count rebuilt, &lt;0 on failure.</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WVH_RecoverComposition(int force);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WVH_GetCompositionDiagnostics(StringBuilder buffer, int capacity);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WVH_KillGpuProcess();

        /// <summary>The new webview's id (&gt; 0), or a failure code.</summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WVH_CreateWebView(ref CreateOptions options);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WVH_Destroy(int webviewId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WVH_Shutdown();
    }
}
