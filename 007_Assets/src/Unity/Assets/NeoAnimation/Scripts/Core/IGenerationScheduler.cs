using Animation;

/// <summary>
/// Turns streamed speech audio into generated animation batches (server or local inference).
/// </summary>
public interface IGenerationScheduler : System.IDisposable
{
	bool ModelsLoaded { get; }
	ModelType ModelType { get; }
	IGenerationChain CurrentGenerationChain { get; }
	SpeechTurnData SpeechTurnData { get; }

	void StartSpeech(string speechId, CharacterData characterData, float[] samples, int sampleRate,
		float startDelaySec, AnimationGenerationSettings generationSettings);
	void AppendAudio(float[] samples);
	void FinishSpeech();
	void Interrupt(CharacterData characterData, bool generateInterruptAnimation);
	void Cancel();
	void UpdateData(CharacterData characterData, float tickDeltaSec);
}
