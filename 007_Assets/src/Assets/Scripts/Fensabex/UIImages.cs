using UnityEngine;
using TMPro;

/// <summary>
/// Central sprite references for UI components.
/// Single source of truth.
///
/// Only sprites/textures that are actually used in scripts live here.
/// </summary>
[CreateAssetMenu(menuName = "UI/Images")]
public class UIImages : ScriptableObject
{
    /// <summary>
    /// Set only through SetInstance; it is null until then.
    /// </summary>
    static UIImages _i;
    public static UIImages I => _i;

    public static void SetInstance(UIImages instance) => _i = instance;

    // --- Sprites / textures ---
    [Header("Images")]
    [SerializeField] Sprite logoAnimate;
    [SerializeField] Texture2D tabGlow;
    [SerializeField] Sprite chatSendIcon;
    [SerializeField] Texture2D headline;

    // Context menu icons
    [Header("Context Menu Icons")]
    [SerializeField] Texture2D speakerMuteStrip;
    [SerializeField] Texture2D videoUnmuteStrip;
    [SerializeField] Texture2D shrinkIcon;
    [SerializeField] Texture2D expandIcon;
    [SerializeField] Texture2D settingsIcon;
    [SerializeField] Texture2D quitIcon;

    // Settings icons
    [Header("Settings Icons")]
    [SerializeField] Texture2D iconDropdown;
    [SerializeField] Texture2D iconTokenStar;
    [SerializeField] Texture2D iconQuestionMark;
    [SerializeField] Texture2D iconPTT;
    [SerializeField] Texture2D iconMicrophone;
    [SerializeField] Texture2D iconSpeaker;

    // --- Materials ---
    [Header("Materials")]
    [SerializeField] Material premultiplyAlphaMaterial;

    // --- Fonts ---
    [Header("Fonts")]
    [SerializeField] TMP_FontAsset fontRegular;
    /// <summary>
    /// May be left empty. In that case FontMedium returns FontRegular, so medium-weight text falls
    /// back to the regular font, and the result is null only if both fonts are unassigned.
    /// </summary>
    [SerializeField] TMP_FontAsset fontMedium;

    // --- Sprites ---
    public static Sprite LogoAnimate => I.logoAnimate;
    /// <summary>
    /// TabGlow, Headline and the icon properties return a Texture2D rather than a Sprite, so a
    /// caller that needs a Sprite has to build one from it.
    /// </summary>
    public static Texture2D TabGlow => I.tabGlow;
    public static Sprite ChatSendIcon => I.chatSendIcon;
    public static Texture2D Headline => I.headline;

    // --- Context Menu Icons ---
    public static Texture2D SpeakerMuteStrip => I.speakerMuteStrip;
    public static Texture2D VideoUnmuteStrip => I.videoUnmuteStrip;
    public static Texture2D ShrinkIcon => I.shrinkIcon;
    public static Texture2D ExpandIcon => I.expandIcon;
    public static Texture2D SettingsIcon => I.settingsIcon;
    public static Texture2D QuitIcon => I.quitIcon;

    // --- Settings Icons ---
    public static Texture2D IconDropdown => I.iconDropdown;
    public static Texture2D IconTokenStar => I.iconTokenStar;
    public static Texture2D IconQuestionMark => I.iconQuestionMark;
    public static Texture2D IconPTT => I?.iconPTT;
    public static Texture2D IconMicrophone => I?.iconMicrophone;
    public static Texture2D IconSpeaker => I?.iconSpeaker;

    // --- Materials ---
    /// <summary>Material for premultiplied alpha rendering.</summary>
    public static Material PremultiplyAlphaMaterial => I.premultiplyAlphaMaterial;

    // --- Fonts ---
    /// <summary>Regular font.</summary>
    public static TMP_FontAsset FontRegular => I.fontRegular;

    /// <summary>Medium font. Falls back to regular if not assigned.</summary>
    public static TMP_FontAsset FontMedium => I.fontMedium != null ? I.fontMedium : FontRegular;
}
