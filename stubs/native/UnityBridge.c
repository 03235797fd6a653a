/* Plain stand-in for UnityBridge (the native iOS/macOS host's Swift bridge): a host with no user. It keeps the
   function pointers Unity registers and never calls them, since no one on the host side acts; it accepts every
   notification Unity sends and keeps the last state each one reported. */

#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef void *FnPtr;

static int overlayCreated;

static struct { FnPtr load, unload; } characterCallbacks;
static struct { FnPtr append, complete, interruptInference, interruptAnimation, interruptAndPlay, listening,
                generationSettings; } speechCallbacks;
static struct { FnPtr playEffect, personality, background, frameTimeCounter, changeCamera,
                backgroundAlpha; } characterControlCallbacks;
static struct { FnPtr setAssetBundlesPath, getDownloadProgress; } sceneCallbacks;
static struct { FnPtr changeCloth, changeHair, changeHairColor, changeOutfitBackground,
                setCameraDistance; } wardrobeCallbacks;

/* What Unity last told the host. */
static int startSceneLoaded;
static char *loadedCharacter, *lastFailedCharacter, *lastFailure, *lastCompletedSpeech, *lastInterruptedSpeech,
            *sceneVisualState;
static int animationComplete, audioComplete;
static long inferenceAudioSamples;

static void keep(char **slot, const char *value)
{
    free(*slot);
    *slot = value ? strdup(value) : NULL;
}

EXPORT void CreateSwiftUIOverlay(void) { overlayCreated = 1; }
EXPORT void DestroySwiftUIOverlay(void) { overlayCreated = 0; }

EXPORT void RegisterCharacterCallbacks(FnPtr load, FnPtr unload)
{
    characterCallbacks.load = load;
    characterCallbacks.unload = unload;
}

EXPORT void RegisterSpeechCallbacks(FnPtr append, FnPtr complete, FnPtr interruptInference, FnPtr interruptAnimation,
                                    FnPtr interruptAndPlay, FnPtr listening, FnPtr generationSettings)
{
    speechCallbacks.append = append;
    speechCallbacks.complete = complete;
    speechCallbacks.interruptInference = interruptInference;
    speechCallbacks.interruptAnimation = interruptAnimation;
    speechCallbacks.interruptAndPlay = interruptAndPlay;
    speechCallbacks.listening = listening;
    speechCallbacks.generationSettings = generationSettings;
}

EXPORT void RegisterCharacterControlCallbacks(FnPtr playEffect, FnPtr personality, FnPtr background,
                                              FnPtr frameTimeCounter, FnPtr changeCamera, FnPtr backgroundAlpha)
{
    characterControlCallbacks.playEffect = playEffect;
    characterControlCallbacks.personality = personality;
    characterControlCallbacks.background = background;
    characterControlCallbacks.frameTimeCounter = frameTimeCounter;
    characterControlCallbacks.changeCamera = changeCamera;
    characterControlCallbacks.backgroundAlpha = backgroundAlpha;
}

EXPORT void RegisterSceneCallbacks(FnPtr setAssetBundlesPath, FnPtr getDownloadProgress)
{
    sceneCallbacks.setAssetBundlesPath = setAssetBundlesPath;
    sceneCallbacks.getDownloadProgress = getDownloadProgress;
}

EXPORT void RegisterWardrobeCallbacks(FnPtr changeCloth, FnPtr changeHair, FnPtr changeHairColor,
                                      FnPtr changeOutfitBackground, FnPtr setCameraDistance)
{
    wardrobeCallbacks.changeCloth = changeCloth;
    wardrobeCallbacks.changeHair = changeHair;
    wardrobeCallbacks.changeHairColor = changeHairColor;
    wardrobeCallbacks.changeOutfitBackground = changeOutfitBackground;
    wardrobeCallbacks.setCameraDistance = setCameraDistance;
}

EXPORT void NotifyStartSceneLoaded(void) { startSceneLoaded = 1; }

EXPORT void NotifyCharacterLoaded(const char *characterId) { keep(&loadedCharacter, characterId); }

EXPORT void NotifyCharacterLoadingFailed(const char *characterId, const char *errorMessage)
{
    keep(&lastFailedCharacter, characterId);
    keep(&lastFailure, errorMessage);
}

EXPORT void NotifyCharacterUnloaded(const char *characterId)
{
    if (loadedCharacter && characterId && strcmp(loadedCharacter, characterId) == 0)
        keep(&loadedCharacter, NULL);
}

EXPORT void _NotifyAnimationIsComplete(void) { animationComplete = 1; }

EXPORT void _NotifyEngineAudioIsComplete(void) { audioComplete = 1; }

EXPORT void _NotifyCharacterSpeechIsCompleted(const char *speechId) { keep(&lastCompletedSpeech, speechId); }

EXPORT void _NotifyCharacterSpeechInterrupted(const char *speechId) { keep(&lastInterruptedSpeech, speechId); }

/* The host would play the batch; with no one listening it only counts the samples. */
EXPORT void _NotifyInferenceAudioBatch(const float *audio, int audioLength, int isFirst)
{
    (void)audio;
    if (isFirst) inferenceAudioSamples = 0;
    if (audioLength > 0) inferenceAudioSamples += audioLength;
}

EXPORT void _NotifyInferenceAudioInterrupt(void) { inferenceAudioSamples = 0; }

EXPORT void _NotifySceneVisualStateChanged(const char *json) { keep(&sceneVisualState, json); }
