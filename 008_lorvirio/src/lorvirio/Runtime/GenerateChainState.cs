/// <summary>
/// Life-cycle states of a generation chain; extra names alias them, so Finished and Settled both
/// equal COMPLETED (3).
/// </summary>
public enum GenerateChainState
{
    NONE = 0,
    RUNNING = 1,
    CANCELED = 2,
    COMPLETED = 3,
    FAILED = 4,
    None = NONE,
    Working = RUNNING,
    InProgress = RUNNING,
    IN_PROGRESS = RUNNING,
    Cancelled = CANCELED,
    Settled = COMPLETED,
    Finished = COMPLETED,
    ERROR = FAILED,
}
