public enum GenerationChainType
{
    NONE = 0,
    SPEAKING = 1,
    IDLE = 2,
    INBETWEEN = 3,
}
