public enum GenerateChainState
{
    NONE = 0,
    RUNNING = 1,
    CANCELED = 2,
    COMPLETED = 3,
    FAILED = 4,
}
