/// <summary>
/// Kinds of generation chain; aliases share values, and Interrupt (4) has no alias.
/// </summary>
public enum GenerationChainType
{
    NONE = 0,
    SPEAKING = 1,
    IDLE = 2,
    INBETWEEN = 3,
    Interrupt = 4,
    None = NONE,
    Speech = SPEAKING,
    Speaking = SPEAKING,
    Idle = IDLE,
    Inbetween = INBETWEEN,
}
