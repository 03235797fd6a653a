using System;
using System.Collections.Generic;

namespace UI.WebUI
{
    /// <summary>How <see cref="WebUIManager.CreateWindow"/> builds a renderer window (mirrors WebViewHostPlugin.CreateOptions).</summary>
    public class WebUIWindowOptions
    {
        /// <summary>Renderer page under src/renderer/, or an absoluteUrl instead.</summary>
        public string page;
        public string absoluteUrl;
        public Dictionary<string, string> query;
        public string lifecycleOwner;
        public string extraInitScript;
        public string title;

        /// <summary>Owner window; null = the Unity main window.</summary>
        public IntPtr? owner;
        /// <summary>Physical pixels.</summary>
        public int x, y, width, height;

        public bool transparentBackground;
        public bool framed;
        public bool toolWindow = true;
        public bool noActivate;
        public bool topmost;
        public bool showOnReady;
        public bool defaultContextMenus;
        public bool zoom;
        public bool inPrivate;

        public string profileName;
        public string watchResponsesPattern;
        public string cancelNavPattern;
    }
}
