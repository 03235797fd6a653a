using System;

[NativeApi("AnalyticsNativeCallProxy.h")]
public class AnalyticsHostNativeApi
{
    public delegate IntPtr GetDeviceModelDelegate();
    public delegate IntPtr GetGraphicsDeviceNameDelegate();
    public delegate long GetUnityVersionDelegate();
}
