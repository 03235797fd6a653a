using System;
using System.Collections.Generic;
using Animation;
using TalkingHead.Plugin;

/// <summary>
/// Generation scheduler for local (native) inference: keeps the state in a
/// <see cref="LocalGenerationSchedulerData"/> and hands every call to <see cref="LocalGenerationSchedulerLogic"/>.
/// </summary>
public class LocalGenerationScheduler : IGenerationScheduler {
    [Serializable]
    public class InbetweenSettings {
        public InbetweenFrameCount frameCount = InbetweenFrameCount.Frames24;
        public int smoothingWindowFrames;
        public bool targetBlend;
        public float targetBlendStartFraction = 0.5f;
        public bool smoothAllJoints;
        public List<int> smoothingJoints = new List<int>();
    }

    private readonly LocalGenerationSchedulerData data = new LocalGenerationSchedulerData();

    public LocalGenerationScheduler(
        AnimationGenerationController controller,
        AnimationGenerationSettings idleGenerationSettings,
        InbetweenSettings inbetween,
        bool interruptWithInbetween,
        AnimationPerformanceTracker performanceTracker,
        AnimationConversationController.CurrentGenerationData generationData,
        GenerationExportData exportData) {
        data.controller = controller;
        data.idleGenerationSettings = idleGenerationSettings;
        data.inbetween = inbetween ?? new InbetweenSettings();
        data.interruptWithInbetween = interruptWithInbetween;
        data.performanceTracker = performanceTracker;
        data.generationData = generationData;
        data.exportData = exportData;
        LocalGenerationSchedulerLogic.Init(data);
    }

    public bool ModelsLoaded => data.controller.ModelsLoaded;
    public ModelType ModelType => data.controller.ModelType;
    public IGenerationChain CurrentGenerationChain => data.currentGenerationChain;
    public SpeechTurnData SpeechTurnData => data.turnData;

    public void StartSpeech(string speechId, CharacterData characterData, float[] samples, int sampleRate,
        float startDelaySec, AnimationGenerationSettings generationSettings) {
        data.generationSettings = generationSettings;
        LocalGenerationSchedulerLogic.StartSpeech(data, speechId, characterData, samples, sampleRate, startDelaySec);
    }

    public void AppendAudio(float[] samples) => LocalGenerationSchedulerLogic.AppendAudio(data, samples);

    public void FinishSpeech() => LocalGenerationSchedulerLogic.FinishSpeech(data);

    public void Interrupt(CharacterData characterData, bool generateInterruptAnimation) =>
        LocalGenerationSchedulerLogic.Interrupt(data, characterData, generateInterruptAnimation);

    public void Cancel() => LocalGenerationSchedulerLogic.Cancel(data);

    public void UpdateData(CharacterData characterData, float tickDeltaSec) {
        data.lastTickDeltaSec = tickDeltaSec;
        LocalGenerationSchedulerLogic.UpdateData(data, characterData);
    }

    public void Dispose() => LocalGenerationSchedulerLogic.Dispose(data);
}
