/// <summary>
/// Read-only view of a chain: its speech ID, chain type and current state.
/// </summary>
public interface IGenerationChain
{
    string SpeechID { get; }
    GenerationChainType GenerationType { get; }
    GenerateChainState State { get; }
}
