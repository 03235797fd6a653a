/// <summary>
/// Allowed in-between lengths; each member's value is its frame count, 24 or 60.
/// </summary>
public enum InbetweenFrameCount
{
    Frames24 = 24,
    Frames60 = 60,
}
