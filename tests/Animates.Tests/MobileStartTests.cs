using System;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J33-J49: the mobile/macOS start scene (the player's own scene building) boots NativeApp; the host drives it through
// the callbacks NativeApp and the bootstraps registered and hears back through NativeApi's notifications.
public class MobileStartTests
{
    [Fact]
    public void TheHostLoadsACharacterStreamsSpeechPlaysAnEffectAndChangesTheOutfit()
    {
        Player.Reset();
        try
        {
            Mobile.Boot();
            Assert.True(Mobile.Wait("SendStartSceneLoaded", 10));
            Assert.Equal(45 + 5 + 4 + 3 + 3, NativeApi.HostDelegates.Count); // NativeApp's, then Wardrobe, Backgrounds, Grok, Analytics

            Mobile.Call("LoadCharacter", Mobile.SceneId,
                "{\"animationConfig\":{\"bodyDenoiseSteps\":4,\"faceDenoiseSteps\":3,\"animationStyle\":1,\"faceAnimationStyle\":0}," +
                "\"characterSceneConfig\":{\"cameraIndex\":1,\"backgroundAlpha\":1}}");
            Assert.True(Mobile.Wait("SendCharacterLoaded", 10));
            Assert.True(Mobile.Wait("SendSceneVisualStateChanged", 5)); // J49

            float[] speech = Enumerable.Range(0, 9600).Select(i => 0.3f * MathF.Sin(i * 0.09f)).ToArray();
            Mobile.Speak("hello", speech, 16000); // 0.6 s at 16 kHz: the host hands it on at 24 kHz (14400 samples)
            Assert.True(Mobile.Wait("SendCharacterSpeechIsCompleted", 10));

            Mobile.Call("PlayEffect", Mobile.EffectId, "true");
            Mobile.Call("PlayEffect", Mobile.EffectId, "true"); // played again at once: both plays are kept for review
            Mobile.Call("ChangeCloth", Mobile.OutfitId, "false");
            Assert.True(Mobile.Wait("SendOutfitChanged", 5));
            Player.Run(2);

            string[] received;
            lock (Mobile.Received) received = Mobile.Received.ToArray();
            Assert.Contains("[Host] <- SendStartSceneLoaded()", received);
            Assert.Contains("[Host] <- SendCharacterLoaded(\"yuki\")", received);
            Assert.Contains(received, l => l.StartsWith("[Host] <- SendInferenceAudioBatch(") && l.EndsWith(" 14400 samples since the first")); // J35
            Assert.Contains("[Host] <- SendCharacterSpeechIsCompleted(\"hello\")", received);
            Assert.Contains("[Host] <- SendOutfitChanged(\"witch\", 0)", received);
            SceneData scene = SceneLoop.INSTANCE.sceneData;
            Assert.Equal(1, scene.animateAppConfigurator.mobileRoot.GetComponent<ActiveCameraController>().currentCameraIndex); // J34
            Assert.Equal(Mobile.OutfitId, scene.characterData.characterOutfitData.dressedOutfit.outfit.GetId());
            Assert.True(scene.effectsData.effectsEntries[0].effect.activeSelf, "the effect plays");
            Assert.Equal(2, scene.effectsData.effectTimestamps.Count);
            Assert.Equal(4, NativeAppSettings().bodyDenoiseSteps); // the launch config's animationConfig
        }
        finally
        {
            Application.Quit();
            Player.Run(1);
        }
    }

    static AnimationGenerationSettings.ModelGenerationSettings_3_0 NativeAppSettings() =>
        NativeApp.INSTANCE.animationConversationController.generationSettings.modelSettings_3_0;
}
