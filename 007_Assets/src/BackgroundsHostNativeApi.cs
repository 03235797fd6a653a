using System;

[NativeApi("BackgroundsNativeCallProxy.h")]
public class BackgroundsHostNativeApi
{
    public delegate void ChangeActiveBackgroundDelegate(int index);
    public delegate IntPtr GetBackgroundNamesDelegate(IntPtr pNameCount);
    public delegate void LoadDynamicBackgroundDelegate(IntPtr albedoUrl, IntPtr depthUrl, float brightness, float extrusionPower);
    public delegate void SetBackgroundTimingModeDelegate(int timingMode);
}
