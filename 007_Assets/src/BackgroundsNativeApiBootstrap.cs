/*
 * Exposes background control to the native host: switching the active background, loading a
 * dynamic background from two URLs, setting the timing mode and listing background names. The
 * bootstrap registers the four callbacks in Awake and releases the pinned names buffer on quit.
 * Each callback calls NativeApiCommon.CheckInstance, logs, then acts on SceneLoop.INSTANCE's scene
 * data. ChangeActiveBackground only logs exceptions, while the other three log and rethrow.
 * GetBackgroundNames returns a pinned array of string pointers and writes its count through a
 * pointer, valid until the next call or quit.
 */
using AOT;
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class BackgroundsNativeApi
{
    public static void SetChangeActiveBackgroundDelegate(BackgroundsHostNativeApi.ChangeActiveBackgroundDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetGetBackgroundNamesDelegate(BackgroundsHostNativeApi.GetBackgroundNamesDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetLoadDynamicBackgroundDelegate(BackgroundsHostNativeApi.LoadDynamicBackgroundDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetSetBackgroundTimingModeDelegate(BackgroundsHostNativeApi.SetBackgroundTimingModeDelegate cb) { NativeApi.SetHostDelegate(cb); }
}

public sealed class BackgroundsNativeApiBootstrap : MonoBehaviour
{
    void Awake()
    {
        BackgroundsNativeApi.SetChangeActiveBackgroundDelegate(BackgroundsNativeApiDelegateImpl.ChangeActiveBackground);
        BackgroundsNativeApi.SetGetBackgroundNamesDelegate(BackgroundsNativeApiDelegateImpl.GetBackgroundNames);
        BackgroundsNativeApi.SetLoadDynamicBackgroundDelegate(BackgroundsNativeApiDelegateImpl.LoadDynamicBackground);
        BackgroundsNativeApi.SetSetBackgroundTimingModeDelegate(BackgroundsNativeApiDelegateImpl.SetBackgroundTimingMode);
    }

    void OnApplicationQuit()
    {
        BackgroundsNativeApiDelegateImpl.FreeGCHandles();
    }
}

public static class BackgroundsNativeApiDelegateImpl
{
    [MonoPInvokeCallback(typeof(BackgroundsHostNativeApi.ChangeActiveBackgroundDelegate))]
    public static void ChangeActiveBackground(int index)
    {
        try
        {
            // CheckInstance runs before SceneLoop.INSTANCE is touched in every callback here.
            NativeApiCommon.CheckInstance();
            Debug.Log($"Unity: ChangeActiveBackground {index}");
            SceneBackgroundsController.ChangeActiveBackground(SceneLoop.INSTANCE.sceneData.sceneBackgroundsData, index);
        }
        catch (Exception ex)
        {
            // Here the exception is logged and not rethrown, so the host call returns normally
            // even when the change fails.
            Debug.LogException(ex);
        }
    }

    [MonoPInvokeCallback(typeof(BackgroundsHostNativeApi.LoadDynamicBackgroundDelegate))]
    public static void LoadDynamicBackground(IntPtr albedoUrl, IntPtr depthUrl, float brightness, float extrusionPower)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            // Both URLs arrive as NUL-terminated UTF-8; a zero pointer decodes to null.
            string albedoUrlStr = Marshal.PtrToStringUTF8(albedoUrl);
            string depthUrlStr = Marshal.PtrToStringUTF8(depthUrl);
            Debug.Log(
                $"Unity: LoadDynamicBackground albedoUrl: {albedoUrlStr}, depthUrl: {depthUrlStr},  brightness: {brightness}, extrusionPower: {extrusionPower}");
            // Color.white * brightness scales all four channels, alpha included, so a brightness
            // of 0.5 gives (0.5, 0.5, 0.5, 0.5).
            SceneBackgroundsController.LoadDynamicBackground(
                SceneLoop.INSTANCE.sceneData.sceneBackgroundsData,
                albedoUrlStr, depthUrlStr,
                Color.white * brightness,
                extrusionPower);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            throw;
        }
    }

    [MonoPInvokeCallback(typeof(BackgroundsHostNativeApi.SetBackgroundTimingModeDelegate))]
    public static void SetBackgroundTimingMode(int timingModeInt)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            // The host sends the enum's underlying integer, and the cast maps it directly with no
            // lookup.
            var timingMode = (CharacterBackgroundTimingMode) timingModeInt;
            Debug.Log($"Unity: SetBackgroundTimingMode {timingMode}");
            SceneBackgroundsController.SetTimingMode(SceneLoop.INSTANCE.sceneData.sceneBackgroundsData, timingMode);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Array of unmanaged ANSI string pointers and the handle that pins it, so its address can be
    /// returned to the host.
    /// </summary>
    static IntPtr[] GET_BACKGROUND_NAMES_BUFFER;
    static GCHandle GET_BACKGROUND_NAMES_BUFFER_HANDLE;

    [MonoPInvokeCallback(typeof(BackgroundsHostNativeApi.GetBackgroundNamesDelegate))]
    public static unsafe IntPtr GetBackgroundNames(IntPtr pNameCount)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log($"Unity: GetBackgroundNames");
            // The previous pin is released before the array is replaced, so at most one names
            // buffer is pinned at a time.
            if (GET_BACKGROUND_NAMES_BUFFER_HANDLE.IsAllocated)
            {
                GET_BACKGROUND_NAMES_BUFFER_HANDLE.Free();
            }

            SceneBackgroundsData sceneBackgroundsData;
            var characterData = SceneLoop.INSTANCE.sceneData.characterData;
            // Names come from a component on characterData; when it is missing, an empty array is
            // returned and the count written is zero.
            if (characterData.TryGetComponent(out sceneBackgroundsData))
            {
                var names = sceneBackgroundsData.GetNames();
                GET_BACKGROUND_NAMES_BUFFER = new IntPtr[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    GET_BACKGROUND_NAMES_BUFFER[i] = Marshal.StringToHGlobalAnsi(names[i]);
                }
            }
            else
            {
                GET_BACKGROUND_NAMES_BUFFER = new IntPtr[] { };
            }
            *(int*)pNameCount = GET_BACKGROUND_NAMES_BUFFER.Length;
            // The count was already written through pNameCount as a 32-bit int. Pinning keeps the
            // array from moving while the host reads it, and the address stays valid until the
            // next call or FreeGCHandles.
            GET_BACKGROUND_NAMES_BUFFER_HANDLE = GCHandle.Alloc(GET_BACKGROUND_NAMES_BUFFER, GCHandleType.Pinned);
            return GET_BACKGROUND_NAMES_BUFFER_HANDLE.AddrOfPinnedObject();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Called on quit; it only unpins the array held by the handle.
    /// </summary>
    public static void FreeGCHandles()
    {
        if (GET_BACKGROUND_NAMES_BUFFER_HANDLE.IsAllocated)
        {
            GET_BACKGROUND_NAMES_BUFFER_HANDLE.Free();
        }
    }
}
