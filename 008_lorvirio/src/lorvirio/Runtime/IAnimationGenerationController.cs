/// <summary>
/// Contract for driving animation generation: a speaking chain is started with audio, its sample
/// rate, start body and face frames, a target position and yaw and settings, can then be extended
/// with more audio, finished or canceled, and its current chain, loading state and model type can
/// be read while a listener is registered separately.
/// </summary>
public interface IAnimationGenerationController
{
    bool ModelsLoaded { get; }
    void StartSpeakingGenerationChain(
        string speechID,
        float[] audioSamples,
        int sampleRate,
        float[] startBodyFrames,
        bool normalizeStartFrames,
        float[] startFaceFrames,
        float[] targetPos,
        float targetYaw,
        AnimationGenerationSettings generationSettings,
        bool timingEnabled);

    IGenerationChain CurrentGenerationChain { get; }
    void AppendToCurrentSpeakingGenerationChain(float[] audioSamples);
    void FinishCurrentSpeakingGenerationChain();
    ModelType ModelType { get; }
    void CancelCurrentGenerationChain();
    void SetAnimationGenerationListener(IAnimationGenerationListener listener);
}
