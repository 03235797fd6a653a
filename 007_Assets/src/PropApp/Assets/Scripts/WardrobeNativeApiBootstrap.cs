/*
 * Registers the five wardrobe callbacks of WardrobeNativeApiDelegateImpl with WardrobeNativeApi
 * during Awake, letting the host change cloth, hair, hair color, outfit background and camera
 * distance.
 */
using AOT;
using UnityEngine;
using static WardrobeHostNativeApi;

public sealed class WardrobeNativeApiBootstrap : MonoBehaviour
{
    private void Awake()
    {
        WardrobeNativeApi.SetChangeClothDelegate(
            new ChangeClothDelegate(WardrobeNativeApiDelegateImpl.ChangeCloth));

        WardrobeNativeApi.SetChangeHairDelegate(
            new ChangeHairDelegate(WardrobeNativeApiDelegateImpl.ChangeHair));

        WardrobeNativeApi.SetChangeOutfitBackgroundDelegate(
            new ChangeOutfitBackgroundDelegate(WardrobeNativeApiDelegateImpl.ChangeOutfitBackground));

        WardrobeNativeApi.SetChangeHairColorDelegate(
            new ChangeHairColorDelegate(WardrobeNativeApiDelegateImpl.ChangeHairColor));

        WardrobeNativeApi.SetSetCameraDistanceDelegate(
            new SetCameraDistanceDelegate(WardrobeNativeApiDelegateImpl.SetCameraDistance));
    }
}
