/*
 * Lets the native host push three updates into the character: sticker text, a buff state integer
 * and a personality index. The bootstrap only registers the callbacks in Awake and has no quit
 * cleanup, since nothing is allocated for the host. Each callback calls
 * NativeApiCommon.CheckInstance, logs, and looks up a component on
 * SceneLoop.INSTANCE.sceneData.characterData. When that component is absent the call does nothing;
 * exceptions are logged and then rethrown to the native caller.
 */
using AOT;
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class GrokNativeApi
{
    public static void SetUpdateStickerTextDelegate(GrokHostNativeApi.UpdateStickerTextDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetBuffStateDelegate(GrokHostNativeApi.BuffStateDelegate cb) { NativeApi.SetHostDelegate(cb); }
    public static void SetUpdatePersonalityDelegate(GrokHostNativeApi.UpdatePersonalityDelegate cb) { NativeApi.SetHostDelegate(cb); }
}

public sealed class GrokNativeApiBootstrap : MonoBehaviour
{
    void Awake()
    {
        GrokNativeApi.SetUpdateStickerTextDelegate(GrokNativeApiDelegateImpl.UpdateStickerText);
        GrokNativeApi.SetBuffStateDelegate(GrokNativeApiDelegateImpl.BuffState);
        GrokNativeApi.SetUpdatePersonalityDelegate(GrokNativeApiDelegateImpl.UpdatePersonality);
    }
}

public static class GrokNativeApiDelegateImpl
{
    [MonoPInvokeCallback(typeof(GrokHostNativeApi.UpdateStickerTextDelegate))]
    public static void UpdateStickerText(IntPtr text)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            // The text arrives as NUL-terminated UTF-8; a zero pointer yields null, which is still
            // passed on.
            string textString = Marshal.PtrToStringUTF8(text);
            Debug.Log($"Unity: UpdateStickerText text: {textString}");

            CharacterStickerGame stickerGame;
            var characterData = SceneLoop.INSTANCE.sceneData.characterData;
            // TryGetComponent returns false when the character has no sticker game, and the update
            // is then dropped silently.
            if (characterData.TryGetComponent(out stickerGame))
            {
                stickerGame.ScheduleStickerUpdate(textString);
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            throw;
        }
    }

    [MonoPInvokeCallback(typeof(GrokHostNativeApi.BuffStateDelegate))]
    public static void BuffState(int state)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log($"Unity: BuffState {state}");
            // GetComponent returns null when the component is missing, and the null check turns
            // the call into a no-op.
            BuffController buffController = SceneLoop.INSTANCE.sceneData.characterData.GetComponent<BuffController>();
            if (buffController != null)
            {
                buffController.SetBuffState(state);
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            throw;
        }
    }

    [MonoPInvokeCallback(typeof(GrokHostNativeApi.UpdatePersonalityDelegate))]
    public static void UpdatePersonality(int index)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log($"Unity: UpdatePersonality {index}");
            PersonalityEnvironmentSwitcher switcher = SceneLoop.INSTANCE.sceneData.characterData.GetComponent<PersonalityEnvironmentSwitcher>();
            if (switcher != null)
            {
                // The index is written as given, with no bounds check here.
                switcher.personalityIndex = index;
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            throw;
        }
    }
}
