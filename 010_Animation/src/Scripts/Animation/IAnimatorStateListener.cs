/// <summary>
/// Receives logical state enter, exit and transition-to-exit notices by state id.
/// </summary>
public interface IAnimatorStateListener
{
    void OnStateExit(string stateId);

    void OnStateEnter(string stateId);

    void OnTransitionToExitStarted(string stateId);
}
