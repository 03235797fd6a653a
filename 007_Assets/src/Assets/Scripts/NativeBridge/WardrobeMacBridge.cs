/*
 * Registers the wardrobe callbacks with the native UnityBridge library so native code can call
 * into WardrobeNativeApiDelegateImpl; Register converts each delegate to a function pointer and
 * passes all five in one call.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class WardrobeMacBridge
{
    private const string DLLName = "UnityBridge";

    /// <summary>
    /// Kept in static readonly fields because a pointer from GetFunctionPointerForDelegate stays
    /// callable only while its delegate is not garbage collected.
    /// </summary>
    private static readonly WardrobeHostNativeApi.ChangeClothDelegate changeClothCallback = new WardrobeHostNativeApi.ChangeClothDelegate(WardrobeNativeApiDelegateImpl.ChangeCloth);
    private static readonly WardrobeHostNativeApi.ChangeHairDelegate changeHairCallback = new WardrobeHostNativeApi.ChangeHairDelegate(WardrobeNativeApiDelegateImpl.ChangeHair);
    private static readonly WardrobeHostNativeApi.ChangeHairColorDelegate changeHairColorCallback = new WardrobeHostNativeApi.ChangeHairColorDelegate(WardrobeNativeApiDelegateImpl.ChangeHairColor);
    private static readonly WardrobeHostNativeApi.ChangeOutfitBackgroundDelegate changeOutfitBackgroundCallback = new WardrobeHostNativeApi.ChangeOutfitBackgroundDelegate(WardrobeNativeApiDelegateImpl.ChangeOutfitBackground);
    private static readonly WardrobeHostNativeApi.SetCameraDistanceDelegate setCameraDistanceCallback = new WardrobeHostNativeApi.SetCameraDistanceDelegate(WardrobeNativeApiDelegateImpl.SetCameraDistance);

    [DllImport(DLLName)]
    private static extern void RegisterWardrobeCallbacks(IntPtr changeCloth, IntPtr changeHair, IntPtr changeHairColor, IntPtr changeOutfitBackground, IntPtr setCameraDistance);

    public static void Register()
    {
        // The argument order has to match the parameter order of the native
        // RegisterWardrobeCallbacks.
        RegisterWardrobeCallbacks(
            Marshal.GetFunctionPointerForDelegate(changeClothCallback),
            Marshal.GetFunctionPointerForDelegate(changeHairCallback),
            Marshal.GetFunctionPointerForDelegate(changeHairColorCallback),
            Marshal.GetFunctionPointerForDelegate(changeOutfitBackgroundCallback),
            Marshal.GetFunctionPointerForDelegate(setCameraDistanceCallback));
    }
}
