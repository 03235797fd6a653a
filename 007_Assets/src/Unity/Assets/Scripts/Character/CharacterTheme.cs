// One theme entry: the outfit it puts on, the outfit it restores, its background and its music.
public sealed class CharacterTheme
{
    public const string Halloween = "halloween";

    public string kind;
    public string cloth;
    public string defaultCloth;
    public string hair;
    public string defaultHair;
    public string background;
    public string musicUrl;

    public static bool IsKnownKind(string kind) => kind == Halloween;

    /// <summary>
    /// Compares everything the look uses except musicUrl, so a theme that differs only in music is
    /// not put on again.
    /// </summary>
    public bool SameOutfit(CharacterTheme other)
    {
        return other != null
            && kind == other.kind
            && cloth == other.cloth
            && defaultCloth == other.defaultCloth
            && hair == other.hair
            && defaultHair == other.defaultHair
            && background == other.background;
    }
}
