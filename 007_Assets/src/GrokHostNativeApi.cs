using System;

[NativeApi("GrokNativeCallProxy.h")]
public class GrokHostNativeApi
{
    public delegate void BuffStateDelegate(int state);
    public delegate void UpdatePersonalityDelegate(int index);
    public delegate void UpdateStickerTextDelegate(IntPtr text);
}
