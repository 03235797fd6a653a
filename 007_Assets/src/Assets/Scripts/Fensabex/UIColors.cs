using UnityEngine;

/// <summary>
/// Central color palette for UI themes/components.
/// Colors are stored here as the single source of truth.
///
/// Only colors that are actually used in scripts live here.
/// </summary>
[CreateAssetMenu(menuName = "UI/Colors")]
public class UIColors : ScriptableObject
{
    /// <summary>
    /// The one palette asset that every static property reads from; it stays null until SetInstance
    /// is called.
    /// </summary>
    static UIColors _i;
    public static UIColors I => _i;

    /// <summary>
    /// Replaces the registered palette for all later reads without notifying anything; passing null
    /// makes every later color read throw.
    /// </summary>
    public static void SetInstance(UIColors instance) => _i = instance;

    // --- Shared ---
    public static Color DimWhite => I.dimWhite;
    /// <summary>
    /// Each property is a plain field read through I, and Color is a struct, so callers get a copy
    /// and changing it does not alter the palette.
    /// </summary>
    public static Color IconColor => I.iconColor;

    // --- Cards ---
    public static Color CardBackground => I.cardBackground;
    public static Color HeartPink => I.heartPink;

    // --- Tabs ---
    public static Color TabUnselected => I.tabUnselected;
    public static Color PillBorder => I.pillBorder;

    // --- Chat ---
    public static Color UserBubbleBg => I.userBubbleBg;
    public static Color AiBubbleBg => I.aiBubbleBg;
    public static Color InputBackground => I.inputBackground;
    public static Color InputBorder => I.inputBorder;
    public static Color InputHighlight => I.inputHighlight;

    // --- Context Menu ---
    public static Color Separator => I.separator;

    // --- Window Controls ---
    public static Color CloseButtonHover => I.closeButtonHover;
    public static Color ButtonHover => I.buttonHover;

    // --- Settings ---
    public static Color WindowBg => I.windowBg;
    public static Color SettingsCardBg => I.settingsCardBg;
    public static Color SettingsCardBorder => I.settingsCardBorder;
    public static Color SettingsDivider => I.settingsDivider;
    public static Color SettingsHover => I.settingsHover;
    public static Color TertiaryText => I.tertiaryText;
    public static Color SecondaryText => I.secondaryText;
    public static Color QuaternaryText => I.quaternaryText;
    public static Color IconDim => I.iconDim;
    public static Color DarkText => I.darkText;
    public static Color ToggleOn => I.toggleOn;
    public static Color ToggleOff => I.toggleOff;
    public static Color DropdownBg => I.dropdownBg;
    public static Color DropdownPillBg => I.dropdownPillBg;
    public static Color DropdownOptionHover => I.dropdownOptionHover;
    public static Color DropdownCheck => I.dropdownCheck;
    public static Color DropdownChevron => I.dropdownChevron;

    // --- PiP ---
    public static Color PiPBtnNormal => I.pipBtnNormal;
    public static Color PiPBtnHover => I.pipBtnHover;
    public static Color PiPText => I.pipText;

    // --- Account ---
    public static Color AccountMenuBg => I.accountMenuBg;
    public static Color AccountMenuBorder => I.accountMenuBorder;
    public static Color AccountMenuHighlight => I.accountMenuHighlight;
    public static Color AccountDeleteRed => I.accountDeleteRed;

    // --- Shared ---
    [Header("Shared")]
    [SerializeField] Color dimWhite = new Color(0.6f, 0.6f, 0.6f, 1f);
    /// <summary>
    /// The initializers below are only defaults: once a palette asset is saved, Unity loads its
    /// serialized values and these constants no longer apply to it.
    /// </summary>
    [SerializeField] Color iconColor = new Color(1f, 1f, 1f, 0.5f);

    // --- Cards ---
    [Header("Cards")]
    [SerializeField] Color cardBackground = new Color(0.5f, 0.5f, 0.5f, 0.4f);
    /// <summary>
    /// The three-argument Color constructor sets alpha to 1, so heartPink is fully opaque; the same
    /// holds for darkText, toggleOn and accountDeleteRed.
    /// </summary>
    [SerializeField] Color heartPink = new Color(1f, 0.3137255f, 0.39215687f);

    // --- Tabs ---
    [Header("Tabs")]
    [SerializeField] Color tabUnselected = new Color(1f, 1f, 1f, 0.7f);
    [SerializeField] Color pillBorder = new Color(1f, 1f, 1f, 0.6f);

    // --- Chat ---
    [Header("Chat")]
    [SerializeField] Color userBubbleBg = new Color(1f, 1f, 1f, 0.5f);
    [SerializeField] Color aiBubbleBg = new Color(1f, 1f, 1f, 0.4f);
    [SerializeField] Color inputBackground = new Color(0.7f, 0.7f, 0.7f, 0.5f);
    /// <summary>
    /// Alpha 0 makes the default input border fully transparent, so it shows only if the asset
    /// gives it a nonzero alpha.
    /// </summary>
    [SerializeField] Color inputBorder = new Color(1f, 1f, 1f, 0f);
    [SerializeField] Color inputHighlight = new Color(1f, 1f, 1f, 1f);

    // --- Context Menu ---
    [Header("Context Menu")]
    [SerializeField] Color separator = new Color(0.972549f, 0.9137255f, 0.9019608f, 0.039215688f);

    // --- Window Controls ---
    [Header("Window Controls")]
    [SerializeField] Color closeButtonHover = new Color(0.9098039f, 0.06666667f, 0.13725491f, 0.9f);
    /// <summary>
    /// buttonHover has the same default as iconColor and userBubbleBg, but they are separate
    /// fields, so each one can be changed alone.
    /// </summary>
    [SerializeField] Color buttonHover = new Color(1f, 1f, 1f, 0.5f);

    // --- Settings ---
    [Header("Settings")]
    [SerializeField] Color windowBg = new Color(0.105882354f, 0.10980392f, 0.12941177f, 0.9f);
    /// <summary>
    /// separator, the settings card, border, divider and hover colors, and dropdownPillBg share one
    /// RGB value and differ only in alpha, from about 0.04 to 0.08; changing that tint means
    /// editing each field.
    /// </summary>
    [SerializeField] Color settingsCardBg = new Color(0.972549f, 0.9137255f, 0.9019608f, 0.04f);
    [SerializeField] Color settingsCardBorder = new Color(0.972549f, 0.9137255f, 0.9019608f, 0.08f);
    [SerializeField] Color settingsDivider = new Color(0.972549f, 0.9137255f, 0.9019608f, 0.08f);
    [SerializeField] Color settingsHover = new Color(0.972549f, 0.9137255f, 0.9019608f, 0.08f);
    /// <summary>
    /// The text colors share one RGB value and are graded by alpha: secondary 0.6, tertiary 0.3,
    /// quaternary 0.15. toggleOff and dropdownChevron reuse the same RGB at 0.15 and 0.6.
    /// </summary>
    [SerializeField] Color tertiaryText = new Color(0.94509804f, 0.92941177f, 0.9490196f, 0.3f);
    [SerializeField] Color secondaryText = new Color(0.94509804f, 0.92941177f, 0.9490196f, 0.6f);
    [SerializeField] Color quaternaryText = new Color(0.94509804f, 0.92941177f, 0.9490196f, 0.15f);
    [SerializeField] Color iconDim = new Color(1f, 1f, 1f, 0.2f);
    [SerializeField] Color darkText = new Color(0.0627451f, 0.050980393f, 0.07058824f);

    // Toggle
    [Header("Toggle")]
    [SerializeField] Color toggleOn = new Color(0f, 0.78431374f, 0.30980393f);
    [SerializeField] Color toggleOff = new Color(0.94509804f, 0.92941177f, 0.9490196f, 0.15f);

    // Dropdown
    [Header("Dropdown")]
    [SerializeField] Color dropdownBg = new Color(0.105882354f, 0.10980392f, 0.12941177f, 0.95f);
    [SerializeField] Color dropdownPillBg = new Color(0.972549f, 0.9137255f, 0.9019608f, 0.04f);
    [SerializeField] Color dropdownOptionHover = new Color(1f, 1f, 1f, 0.12f);
    /// <summary>
    /// dropdownCheck uses its own green rather than toggleOn's, so changing the toggle color leaves
    /// the dropdown check mark as it was.
    /// </summary>
    [SerializeField] Color dropdownCheck = new Color(0.4f, 0.85f, 0.4f, 1f);
    [SerializeField] Color dropdownChevron = new Color(0.94509804f, 0.92941177f, 0.9490196f, 0.6f);

    // --- PiP ---
    [Header("PiP")]
    [SerializeField] Color pipBtnNormal = new Color(0f, 0f, 0f, 0.5f);
    /// <summary>
    /// pipBtnNormal is half-transparent black while pipBtnHover is white at 0.15 alpha, so hovering
    /// swaps a darkening overlay for a lightening one.
    /// </summary>
    [SerializeField] Color pipBtnHover = new Color(1f, 1f, 1f, 0.15f);
    [SerializeField] Color pipText = new Color(1f, 1f, 1f, 0.8f);

    // --- Account ---
    [Header("Account")]
    [SerializeField] Color accountMenuBg = new Color(0.15f, 0.14f, 0.16f, 0.95f);
    [SerializeField] Color accountMenuBorder = new Color(1f, 1f, 1f, 0.08f);
    /// <summary>
    /// The account colors have their own values rather than reusing the shared settings tints, so
    /// restyling settings leaves the account menu unchanged.
    /// </summary>
    [SerializeField] Color accountMenuHighlight = new Color(0.4f, 0.4f, 0.45f, 0.15f);
    [SerializeField] Color accountDeleteRed = new Color(1f, 0.35f, 0.35f);
}
