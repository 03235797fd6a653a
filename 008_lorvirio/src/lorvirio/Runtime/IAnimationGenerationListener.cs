/// <summary>
/// Receives generated animation batches, with separate calls for speaking and in-between results.
/// </summary>
public interface IAnimationGenerationListener
{
    void OnSpeakingAnimationBatchReady(AnimationGenerationResult generationResult);
    void OnInBetweenAnimationBatchReady(AnimationGenerationResult generationResult);
}
