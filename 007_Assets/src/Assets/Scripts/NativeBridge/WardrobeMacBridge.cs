using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class WardrobeMacBridge
{
    private const string DLLName = "UnityBridge";

    [DllImport(DLLName)]
    private static extern void RegisterWardrobeCallbacks(IntPtr changeCloth, IntPtr changeHair, IntPtr changeHairColor, IntPtr changeOutfitBackground, IntPtr setCameraDistance);

    public static void Register()
    {
        RegisterWardrobeCallbacks(
            Marshal.GetFunctionPointerForDelegate(new WardrobeHostNativeApi.ChangeClothDelegate(WardrobeNativeApiDelegateImpl.ChangeCloth)),
            Marshal.GetFunctionPointerForDelegate(new WardrobeHostNativeApi.ChangeHairDelegate(WardrobeNativeApiDelegateImpl.ChangeHair)),
            Marshal.GetFunctionPointerForDelegate(new WardrobeHostNativeApi.ChangeHairColorDelegate(WardrobeNativeApiDelegateImpl.ChangeHairColor)),
            Marshal.GetFunctionPointerForDelegate(new WardrobeHostNativeApi.ChangeOutfitBackgroundDelegate(WardrobeNativeApiDelegateImpl.ChangeOutfitBackground)),
            Marshal.GetFunctionPointerForDelegate(new WardrobeHostNativeApi.SetCameraDistanceDelegate(WardrobeNativeApiDelegateImpl.SetCameraDistance)));
    }
}
