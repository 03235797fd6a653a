using System;

[NativeApi("WardrobeNativeCallProxy.h")]
public class WardrobeHostNativeApi
{
    public delegate void ChangeClothDelegate(IntPtr id, bool playHideEffect);
    public delegate void ChangeHairColorDelegate(float h, float s, float v, float intensity);
    public delegate void ChangeHairDelegate(IntPtr id);
    public delegate void ChangeOutfitBackgroundDelegate(IntPtr id);
    public delegate void SetCameraDistanceDelegate(float normalizedDistance);
}
