/*
 * Polls each frame for the enabled theme of the selected character and dresses that character to
 * match. Update compares the theme the catalog reports with the one last applied. When they
 * differ, it records the new theme at once, starts one async Dress task and raises Changed. It
 * then skips checks until that task completes. BackgroundFor reads the applied theme through the
 * static instance that Init sets, and Init must run before Update does anything.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

// Puts on the selected character's enabled theme outfit and removes it again when disabled.
public class CharacterThemeLook : MonoBehaviour
{
    /// <summary>
    /// Raised as soon as a dressing task starts, not when it finishes.
    /// </summary>
    public static event Action Changed;

    private static CharacterThemeLook instance;

    private AppData appData;
    private Func<PipecatConversationController> pipecat;
    private AnimationConfigService catalog;
    private SceneData scene;
    private CharacterTheme applied;
    private Task pending;

    public void Init(AppData appData, Func<PipecatConversationController> pipecat, AnimationConfigService catalog)
    {
        this.appData = appData;
        this.pipecat = pipecat;
        this.catalog = catalog;
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The enabled theme's background for the selected character, or null when the scene keeps its own.
    public static string BackgroundFor(SceneData sceneData)
    {
        var owner = instance;
        if (owner == null || sceneData == null || owner.scene != sceneData) return null;
        return owner.applied?.background;
    }

    private void Update()
    {
        if (appData == null) return;

        var current = appData.sceneData;
        // A changed or cleared scene forgets the applied theme and the running task, so the next
        // inited scene dresses from scratch.
        if (current != scene)
        {
            scene = current;
            applied = null;
            pending = null;
        }
        if (current == null || !current.inited) return;

        var characterData = current.characterData;
        if (characterData == null || characterData.outfitsCollectionData == null) return;
        if (pending != null && !pending.IsCompleted) return;

        var characterId = pipecat?.Invoke()?.characterId;
        var theme = catalog?.GetEnabledTheme(characterId);
        // SameOutfit ignores musicUrl, so a theme that differs only in its music is adopted
        // without redressing.
        if (ReferenceEquals(theme, applied) || (theme != null && theme.SameOutfit(applied)))
        {
            applied = theme;
            return;
        }

        var off = applied;
        applied = theme;
        pending = Dress(characterData, off, theme);
        Changed?.Invoke();
    }

    /// <summary>
    /// Putting on a theme never restores the old one first. With no new theme, the old one's
    /// defaultCloth goes back on, and defaultHair only if that theme had set a hair. Failures are
    /// logged, and applied still names the theme.
    /// </summary>
    private static async Task Dress(CharacterData characterData, CharacterTheme off, CharacterTheme on)
    {
        try
        {
            if (on != null)
            {
                Debug.Log("[CharacterTheme] putting on " + on.kind);
                await CharacterOutfitsController.LoadAndPutOn(on.cloth, characterData, OutfitType.CLOTH, default);
                if (on.hair != null)
                    await CharacterOutfitsController.LoadAndPutOn(on.hair, characterData, OutfitType.HAIR, characterData.characterOutfitData.hairColor);
            }
            else if (off != null)
            {
                Debug.Log("[CharacterTheme] taking off " + off.kind);
                await CharacterOutfitsController.LoadAndPutOn(off.defaultCloth, characterData, OutfitType.CLOTH, default);
                if (off.hair != null && off.defaultHair != null)
                    await CharacterOutfitsController.LoadAndPutOn(off.defaultHair, characterData, OutfitType.HAIR, characterData.characterOutfitData.hairColor);
            }
        }
        catch (Exception e) { Debug.LogException(e); }
    }
}
