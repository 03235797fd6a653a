using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

// The host asks Unity for device analytics info through the AnalyticsHostNativeApi callbacks (J50).
public class AnalyticsHostApiTests
{
    [Fact]
    public unsafe void HostReadsDeviceModelGraphicsDeviceAndUnityVersionThroughFunctionPointers()
    {
        UnityEngine.StandIn.Player.Reset();
        UnityEngine.StandIn.Assets.Register("unity_version", new TextAsset("6000002010\n"));

        // What a native host holds: plain function pointers of the host delegate types.
        AnalyticsHostNativeApi.GetDeviceModelDelegate model = AnalyticsNativeApiDelegateImpl.GetDeviceModel;
        AnalyticsHostNativeApi.GetGraphicsDeviceNameDelegate gpu = AnalyticsNativeApiDelegateImpl.GetGraphicsDeviceName;
        AnalyticsHostNativeApi.GetUnityVersionDelegate version = AnalyticsNativeApiDelegateImpl.GetUnityVersion;
        var modelFn = (delegate* unmanaged<IntPtr>)Marshal.GetFunctionPointerForDelegate(model);
        var gpuFn = (delegate* unmanaged<IntPtr>)Marshal.GetFunctionPointerForDelegate(gpu);
        var versionFn = (delegate* unmanaged<long>)Marshal.GetFunctionPointerForDelegate(version);

        Assert.Equal(SystemInfo.deviceModel, Marshal.PtrToStringAnsi(modelFn()));
        Assert.Equal(SystemInfo.graphicsDeviceName, Marshal.PtrToStringAnsi(gpuFn()));
        // A second call replaces the buffer handed out before; the string stays right.
        Assert.Equal(SystemInfo.deviceModel, Marshal.PtrToStringAnsi(modelFn()));
        Assert.Equal(6000002010L, versionFn());

        AnalyticsNativeApiDelegateImpl.FreeGCHandles();
        GC.KeepAlive(model);
        GC.KeepAlive(gpu);
        GC.KeepAlive(version);
    }
}
