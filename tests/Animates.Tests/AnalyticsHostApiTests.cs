using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The host asks Unity for device analytics info through the callbacks the mobile start registered (J50).
public class AnalyticsHostApiTests
{
    [Fact]
    public unsafe void HostReadsDeviceModelGraphicsDeviceAndUnityVersionThroughFunctionPointers()
    {
        Player.Reset();
        try
        {
            Mobile.Boot();
            Assert.True(Mobile.Wait("SendStartSceneLoaded", 10));

            // What a native host holds: plain function pointers of the delegates Unity handed it.
            IntPtr Pointer<T>() => Marshal.GetFunctionPointerForDelegate(NativeApi.HostDelegates[typeof(T)]);
            var modelFn = (delegate* unmanaged<IntPtr>)Pointer<AnalyticsHostNativeApi.GetDeviceModelDelegate>();
            var gpuFn = (delegate* unmanaged<IntPtr>)Pointer<AnalyticsHostNativeApi.GetGraphicsDeviceNameDelegate>();
            var versionFn = (delegate* unmanaged<long>)Pointer<AnalyticsHostNativeApi.GetUnityVersionDelegate>();

            Assert.Equal(SystemInfo.deviceModel, Marshal.PtrToStringAnsi(modelFn()));
            Assert.Equal(SystemInfo.graphicsDeviceName, Marshal.PtrToStringAnsi(gpuFn()));
            // A second call replaces the buffer handed out before; the string stays right.
            Assert.Equal(SystemInfo.deviceModel, Marshal.PtrToStringAnsi(modelFn()));
            Assert.Equal(6000002010L, versionFn()); // the unity_version resource the build stamps
        }
        finally
        {
            Application.Quit();
            Player.Run(1);
        }
    }
}
