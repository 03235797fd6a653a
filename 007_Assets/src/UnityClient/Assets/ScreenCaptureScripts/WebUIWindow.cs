using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UI.WebUI
{
    /// <summary>
    /// One renderer webview created by <see cref="WebUIManager"/>. Window operations go to
    /// the WebViewHost plugin by webview id; the manager raises the plugin's events here.
    /// </summary>
    public class WebUIWindow
    {
        public int Id { get; }
        public string Page { get; }
        public bool IsDestroyed { get; private set; }
        public bool IsReady { get; private set; }

        /// <summary>Native top-level window of the webview (zero once destroyed).</summary>
        public IntPtr Hwnd => IsDestroyed ? IntPtr.Zero : WVH_GetHwnd(Id);

        public event Action Ready;
        public event Action Closed;
        public event Action Focused;
        /// <summary>Focus lost; the source is "webview" (inside the page) or "window".</summary>
        public event Action<string> Blur;
        public event Action<bool> NavigationCompleted;
        /// <summary>A response matching the window's watchResponsesPattern: (uri, status, headers).</summary>
        public event Action<string, int, JObject> Response;
        /// <summary>A navigation matching the window's cancelNavPattern was stopped: (uri).</summary>
        public event Action<string> NavigationCancelled;
        /// <summary>Page message on this window's own channel: (channel, args) → true when handled.</summary>
        public event Func<string, JArray, bool> Message;

        public WebUIWindow(int id, string page)
        {
            Id = id;
            Page = page;
        }

        public void Show(bool focus = true)
        {
            if (!IsDestroyed) WVH_Show(Id, focus ? 1 : 0);
        }

        public void Hide()
        {
            if (!IsDestroyed) WVH_Hide(Id);
        }

        public void Focus()
        {
            if (!IsDestroyed) WVH_Focus(Id);
        }

        /// <summary>Outer bounds in physical pixels.</summary>
        public void SetBounds(int x, int y, int w, int h)
        {
            if (!IsDestroyed) WVH_SetBounds(Id, x, y, w, h);
        }

        /// <summary>Sends {channel, args} to the page, the same shape the page sends to Unity.</summary>
        public void Post(string channel, params object[] args)
        {
            if (IsDestroyed) return;
            var list = new JArray();
            foreach (var arg in args ?? new object[] { null })
                list.Add(arg == null ? JValue.CreateNull() : JToken.FromObject(arg));
            var msg = new JObject { ["channel"] = channel, ["args"] = list };
            WVH_PostMessage(Id, msg.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void SetClickThrough(bool clickThrough)
        {
            if (!IsDestroyed) WVH_SetClickThrough(Id, clickThrough ? 1 : 0);
        }

        /// <summary>Hands a cursor move (client coordinates) to the page while the window ignores the mouse.</summary>
        public void ForwardMouseMove(int x, int y)
        {
            if (!IsDestroyed) WVH_ForwardMouseMove(Id, x, y);
        }

        /// <summary>Starts the OS window drag with the pressed mouse button.</summary>
        public void BeginDrag()
        {
            if (!IsDestroyed) WVH_BeginDrag(Id);
        }

        // ===== Raised by WebUIManager on the main thread =====
        public void RaiseReady()
        {
            IsReady = true;
            Ready?.Invoke();
        }

        public void RaiseNavCompleted(bool success) => NavigationCompleted?.Invoke(success);

        public void RaiseBlur(string source) => Blur?.Invoke(source);

        public void RaiseFocus() => Focused?.Invoke();

        // Pages do not open further windows; the request is only logged.
        public void RaiseNewWindow(string uri) => Debug.Log($"[WebUI] {Page}: new window request dropped: {uri}");

        public void RaiseResponse(string uri, int status, JObject headers) => Response?.Invoke(uri, status, headers);

        public void RaiseNavCancelled(string uri) => NavigationCancelled?.Invoke(uri);

        public void RaiseClosed()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            IsReady = false;
            Closed?.Invoke();
        }

        public bool RaiseMessage(string channel, JArray args)
        {
            if (Message == null) return false;
            foreach (Func<string, JArray, bool> handler in Message.GetInvocationList())
                if (handler(channel, args)) return true;
            return false;
        }

        // ===== WebViewHost per-window exports =====
        [DllImport("WebViewHost")] static extern IntPtr WVH_GetHwnd(int id);
        [DllImport("WebViewHost")] static extern void WVH_Show(int id, int focus);
        [DllImport("WebViewHost")] static extern void WVH_Hide(int id);
        [DllImport("WebViewHost")] static extern void WVH_Focus(int id);
        [DllImport("WebViewHost")] static extern void WVH_SetBounds(int id, int x, int y, int width, int height);
        [DllImport("WebViewHost", CharSet = CharSet.Unicode)] static extern void WVH_PostMessage(int id, string json);
        [DllImport("WebViewHost")] static extern void WVH_SetClickThrough(int id, int enabled);
        [DllImport("WebViewHost")] static extern void WVH_ForwardMouseMove(int id, int x, int y);
        [DllImport("WebViewHost")] static extern void WVH_BeginDrag(int id);
    }
}
