/*
 * Registers managed callbacks with the native host so it can ask for the device model, the
 * graphics device name and the Unity version, and forwards FPS analytics JSON to the host. The
 * bootstrap's Awake registers the three implementation methods, and OnApplicationQuit frees the
 * unmanaged strings handed out last. Each string getter frees its previous buffer before
 * allocating a new ANSI copy, so a returned pointer stays valid only until the next call of the
 * same getter or until quit.
 */
using AOT;
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class AnalyticsNativeApi
{
    public static void SetGetDeviceModelDelegate(AnalyticsHostNativeApi.GetDeviceModelDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetGetGraphicsDeviceNameDelegate(AnalyticsHostNativeApi.GetGraphicsDeviceNameDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetGetUnityVersionDelegate(AnalyticsHostNativeApi.GetUnityVersionDelegate cb) { NativeApi.SetHostDelegate(cb); }
    /// <summary>
    /// The host receives the method's own name through nameof, so renaming this method changes the
    /// call name the host sees.
    /// </summary>
    public static void SendFpsAnalyticsEvent(string eventJson) { NativeApi.SendToHost(nameof(SendFpsAnalyticsEvent), eventJson); }
}

public sealed class AnalyticsNativeApiBootstrap : MonoBehaviour
{
    void Awake()
    {
        AnalyticsNativeApi.SetGetDeviceModelDelegate(AnalyticsNativeApiDelegateImpl.GetDeviceModel);
        AnalyticsNativeApi.SetGetGraphicsDeviceNameDelegate(AnalyticsNativeApiDelegateImpl.GetGraphicsDeviceName);
        AnalyticsNativeApi.SetGetUnityVersionDelegate(AnalyticsNativeApiDelegateImpl.GetUnityVersion);
    }

    void OnApplicationQuit()
    {
        AnalyticsNativeApiDelegateImpl.FreeGCHandles();
    }
}

public static class AnalyticsNativeApiDelegateImpl
{
    /// <summary>
    /// Unmanaged ANSI copy last returned by GetDeviceModel; zero means nothing is allocated.
    /// </summary>
    static IntPtr DEVICE_MODEL = IntPtr.Zero;
    static IntPtr GRAPHICS_DEVICE_NAME = IntPtr.Zero;

    public static void FreeGCHandles()
    {
        // Each pointer is reset to zero after it is freed, so a second quit or a later getter call
        // never frees the same block twice.
        if (DEVICE_MODEL != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(DEVICE_MODEL);
            DEVICE_MODEL = IntPtr.Zero;
        }
        if (GRAPHICS_DEVICE_NAME != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(GRAPHICS_DEVICE_NAME);
            GRAPHICS_DEVICE_NAME = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The attribute lets the AOT build expose this static method to native code as a callback of
    /// the named delegate type.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnalyticsHostNativeApi.GetDeviceModelDelegate))]
    public static IntPtr GetDeviceModel()
    {
        if (DEVICE_MODEL != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(DEVICE_MODEL);
            DEVICE_MODEL = IntPtr.Zero;
        }
        // StringToHGlobalAnsi allocates unmanaged memory that only FreeHGlobal releases; the
        // pointer is kept in the field so the next call or FreeGCHandles can free it.
        DEVICE_MODEL = Marshal.StringToHGlobalAnsi(SystemInfo.deviceModel);
        return DEVICE_MODEL;
    }

    [MonoPInvokeCallback(typeof(AnalyticsHostNativeApi.GetGraphicsDeviceNameDelegate))]
    public static IntPtr GetGraphicsDeviceName()
    {
        if (GRAPHICS_DEVICE_NAME != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(GRAPHICS_DEVICE_NAME);
            GRAPHICS_DEVICE_NAME = IntPtr.Zero;
        }
        GRAPHICS_DEVICE_NAME = Marshal.StringToHGlobalAnsi(SystemInfo.graphicsDeviceName);
        return GRAPHICS_DEVICE_NAME;
    }

    [MonoPInvokeCallback(typeof(AnalyticsHostNativeApi.GetUnityVersionDelegate))]
    public static long GetUnityVersion()
    {
        return UnityVersion.Value;
    }
}
