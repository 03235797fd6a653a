/*
 * Receives wardrobe commands from the native host as static callbacks and applies them to the
 * character in the current SceneLoop scene. The string callbacks decode ANSI ids, log them and
 * forward them to the outfit or background controllers; the others set a camera distance weight or
 * convert an HSV hair color. All exceptions are logged and rethrown. The cloth, hair and
 * background callbacks do nothing when the character has no outfits collection. A cloth change
 * either loads at once or stores the id and plays a scene effect.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;
using static WardrobeHostNativeApi;

public static class WardrobeNativeApiDelegateImpl
{
    [MonoPInvokeCallback(typeof(SetCameraDistanceDelegate))]
    public static void SetCameraDistance(float normalizedDistance)
    {
        try
        {
            NativeApiCommon.CheckInstance();

            // Searched for on the sceneData object; a scene without a CameraDistanceController
            // ignores the call.
            var cameraDistanceController =
                SceneLoop.INSTANCE.sceneData.GetComponent<CameraDistanceController>();

            if (cameraDistanceController == null)
            {
                return;
            }

            // The value is passed through as the target weight without clamping.
            cameraDistanceController.targetWeight = normalizedDistance;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    [MonoPInvokeCallback(typeof(ChangeClothDelegate))]
    public static void ChangeCloth(IntPtr id, bool playHideEffect)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            var sceneData = SceneLoop.INSTANCE.sceneData;
            var outfitsCollectionData = sceneData.characterData.outfitsCollectionData;
            // Without an outfits collection, the call returns before the id is even decoded.
            if (outfitsCollectionData == null)
            {
                return;
            }

            var guid = Marshal.PtrToStringAnsi(id);
            Debug.Log($"Unity: ChangeCloth id: {guid}, playHideEffect: {playHideEffect}");

            ChangeCloth(sceneData, guid, playHideEffect);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Takes an already decoded id and does no outfitsCollectionData check of its own; that check
    /// lives in the callback above.
    /// </summary>
    public static void ChangeCloth(SceneData sceneData, string guid, bool playHideEffect)
    {
        var characterData = sceneData.characterData;

        // Without the hide effect, the cloth is loaded and put on at once.
        if (!playHideEffect)
        {
            CharacterOutfitsController.LoadAndPutOn(guid, characterData, OutfitType.CLOTH);
            return;
        }

        // With the effect, this method stores the id on characterOutfitData and plays the
        // change-cloth effect; it starts no load itself.
        characterData.characterOutfitData.clothIdToSetFromTimeline = guid;

        var effectsData = sceneData.effectsData;
        if (effectsData != null && !string.IsNullOrEmpty(effectsData.changeClothEffectId))
        {
            SceneEffectsController.PlayEffect(effectsData, effectsData.changeClothEffectId);
        }
        else
        {
            // When no effect id is configured, the stored id stays set and only a warning is
            // logged.
            Debug.LogWarning($"{nameof(ChangeCloth)}: {nameof(EffectsData.changeClothEffectId)} is not set on {nameof(EffectsData)}.");
        }
    }

    [MonoPInvokeCallback(typeof(ChangeHairDelegate))]
    public static void ChangeHair(IntPtr id)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            var characterData = SceneLoop.INSTANCE.sceneData.characterData;
            var outfitsCollectionData = characterData.outfitsCollectionData;
            if (outfitsCollectionData == null)
            {
                return;
            }

            var guid = Marshal.PtrToStringAnsi(id);
            Debug.Log("Unity: ChangeHair id: " + guid);

            // The character's current hairColor is passed so the new hair takes that color.
            CharacterOutfitsController.LoadAndPutOn(
                guid,
                characterData,
                OutfitType.HAIR,
                characterData.characterOutfitData.hairColor);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    [MonoPInvokeCallback(typeof(ChangeOutfitBackgroundDelegate))]
    public static void ChangeOutfitBackground(IntPtr id)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            // Gated on the outfits collection like cloth and hair, although the background is
            // loaded into sceneBackgroundsData.
            var outfitsCollectionData = SceneLoop.INSTANCE.sceneData.characterData.outfitsCollectionData;
            if (outfitsCollectionData == null)
            {
                return;
            }

            var guid = Marshal.PtrToStringAnsi(id);
            Debug.Log("Unity: ChangeOutfitBackground id: " + guid);

            SceneBackgroundsController.LoadAndPutOnBackground(
                guid,
                SceneLoop.INSTANCE.sceneData.sceneBackgroundsData);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    [MonoPInvokeCallback(typeof(ChangeHairColorDelegate))]
    public static void ChangeHairColor(float h, float s, float v, float intensity)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            var characterData = SceneLoop.INSTANCE.sceneData.characterData;
            // The HSV components plus intensity are converted to RGB before being applied; this
            // callback makes no outfits collection check.
            var color = HSVColor.ToRGB(h, s, v, intensity);
            Debug.Log($"Unity: ChangeHairColor h: {h}, s: {s}, v: {v}, intensity: {intensity}");

            CharacterOutfitsController.ChangeHairColor(characterData, color);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
}
