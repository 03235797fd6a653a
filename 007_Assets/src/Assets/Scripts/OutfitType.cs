// Sent to the host as int.
public enum OutfitType
{
    CLOTH = 0,
    HAIR = 1,
}
