/*
 * Runs offline face and body inference for one speech at a time, in audio batches.
 * StartSpeakingGenerationChain cancels any previous chain, requests new face and body contexts
 * from the native generator, and feeds the audio to a batcher whose encoded batches are queued in
 * order. Update must be called each frame: it drains native results, sending context results to
 * OnContextCreated and inference results to OnNativeResult. TryOrderNext hands the next batch to
 * each branch that has a context and nothing running. Face and body results are paired in arrival
 * order for the listener, and a last pair finishes the chain. A failure or cancel resets all
 * pipeline state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OfflineGenerationScheduler : IAnimationGenerationController, IDisposable
{
    private readonly AnimationGenerationController controller;
    private readonly AudioBatchProcessorCPP audioBatcher;

    /// <summary>
    /// This one chain object is mutated for every speech and never replaced. Its State and SpeechID
    /// together decide, through IsCurrent, which callbacks are still accepted.
    /// </summary>
    private readonly AnimationGenerationController.GenerationChain currentGenerationChain = new()
    {
        GenerationType = GenerationChainType.None,
        SpeechID = "",
        State = GenerateChainState.None
    };

    public bool ModelsLoaded => controller.ModelsLoaded;
    public ModelType ModelType => controller.ModelType;
    public IGenerationChain CurrentGenerationChain => currentGenerationChain;

    private IAnimationGenerationListener listener;
    private AnimationGenerationCPP Generator => controller.Generator;

    // Per-speech batch pipeline state. Each branch holds one live context and runs one
    // inference at a time; a branch's next batch only starts once its previous one has finished.
    private FaceGenerationContextCPP faceContext;
    private BodyGenerationContextCPP bodyContext;
    private bool faceInferenceRunning;
    private bool bodyInferenceRunning;
    /// <summary>
    /// IDs are pre-incremented, so real requests start at 1 and 0 means no pending request after a
    /// clear. A context arriving with an older ID for the same speech is discarded.
    /// </summary>
    private ulong nextContextRequestID;
    private ulong faceContextRequestID;
    private ulong bodyContextRequestID;

    /// <summary>
    /// Indices keep released &lt;= min(faceOrdered, bodyOrdered) &lt;= max(faceOrdered,
    /// bodyOrdered) &lt;= batches.Count. Released entries stay in the list until a clear, so the
    /// cursors remain valid indices.
    /// </summary>
    private readonly List<AudioBatch> batches = new();
    private readonly Queue<FaceBatchResult> faceResults = new();
    private readonly Queue<BodyBatchResult> bodyResults = new();
    // Ordering cursors advance independently as each branch's next context and next batch
    // become inferable - face must not wait for the body context and vice versa.
    private int faceOrdered;
    private int bodyOrdered;
    private int released;

    public OfflineGenerationScheduler(AnimationGenerationController controller)
    {
        this.controller = controller;
        audioBatcher = new AudioBatchProcessorCPP(controller.Generator, 24000);
        // Unsubscribed in Dispose before the batcher is disposed.
        audioBatcher.OnAudioDataReadyBatch += OnAudioBatchReady;
    }

    public void Dispose()
    {
        // The pipeline is cleared first because ClearBatchPipeline resets the batcher, which must
        // not be disposed yet.
        ClearBatchPipeline();
        audioBatcher.OnAudioDataReadyBatch -= OnAudioBatchReady;
        audioBatcher.Dispose();
    }

    public void Update()
    {
        // Nothing is polled until the controller exposes a generator.
        if (Generator == null)
        {
            return;
        }
        Generator.PollCalbacks();
        // Every result queued so far is handled on this thread in queue order, so all state
        // changes below happen during Update or the calls that trigger it.
        while (Generator.results.Count > 0)
        {
            OnNativeResult(Generator.results.Dequeue());
        }
    }

    public void SetAnimationGenerationListener(IAnimationGenerationListener listener)
    {
        this.listener = listener;
    }

    public void CancelCurrentGenerationChain()
    {
        Generator.CancelCurrentGenerationChain();
        // Marking the chain Cancelled makes IsCurrent false, so anything still in flight for this
        // speech is disposed on arrival instead of used.
        currentGenerationChain.State = GenerateChainState.Cancelled;
        ClearBatchPipeline();
    }

    public void StartSpeakingGenerationChain(
        string speechID, float[] audioSamples, int sampleRate,
        float[] startBodyFrames, bool normalizeStartFrames,
        float[] startFaceFrames,
        float[] targetPos, float targetYaw,
        AnimationGenerationSettings generationSettings,
        bool timingEnabled)
    {
        UnityInferenceLogger.Log($"StartSpeakingGenerationChain speechId:{speechID} samples:{audioSamples.Length} sampleRate:{sampleRate}");
        // Cancelling clears the pipeline and zeroes the request IDs before the new speech ID,
        // state and IDs are set. Reversing this order would leave the new chain marked Cancelled.
        CancelCurrentGenerationChain();
        currentGenerationChain.SpeechID = speechID;
        currentGenerationChain.GenerationType = GenerationChainType.Speaking;
        currentGenerationChain.State = GenerateChainState.InProgress;
        // Three values are copied into the chain's own TargetPos, so later edits to the caller's
        // array do not affect this chain.
        Array.Copy(targetPos, currentGenerationChain.TargetPos, 3);
        currentGenerationChain.TargetYaw = targetYaw;
        currentGenerationChain.Config = generationSettings.GetConfig(ModelType);
        currentGenerationChain.CollectTiming = timingEnabled;

        // For example, the first chain uses IDs 1 and 2 and the next uses 3 and 4, so a face
        // context that still arrives with ID 1 is dropped.
        faceContextRequestID = ++nextContextRequestID;
        Generator.RequestFaceGenerationContext(speechID, faceContextRequestID, startFaceFrames);
        bodyContextRequestID = ++nextContextRequestID;
        Generator.RequestBodyGenerationContext(speechID, bodyContextRequestID, startBodyFrames, normalizeStartFrames);
        // Batches that arrive before their branch has a context wait in the batches list until
        // OnContextCreated calls TryOrderNext.
        audioBatcher.ProcessAudioDelta(speechID, audioSamples, sampleRate);
    }

    public void AppendToCurrentSpeakingGenerationChain(float[] audioSamples)
    {
        UnityInferenceLogger.Log($"AppendToCurrentSpeakingGenerationChain speechId:{currentGenerationChain.SpeechID} samples:{audioSamples.Length}");
        audioBatcher.ProcessAudioDelta(currentGenerationChain.SpeechID, audioSamples);
    }

    public void FinishCurrentSpeakingGenerationChain()
    {
        UnityInferenceLogger.Log($"FinishCurrentSpeakingGenerationChain speechId:{currentGenerationChain.SpeechID}");
        // Finish is what lets the batcher produce the batch marked last, which
        // DispatchPairedResults uses to end the chain.
        audioBatcher.Finish(currentGenerationChain.SpeechID);
    }

    private void ClearBatchPipeline()
    {
        faceContext?.Dispose();
        faceContext = null;
        bodyContext?.Dispose();
        bodyContext = null;
        faceContextRequestID = bodyContextRequestID = 0;

        // Only batches from released onward are released here, since earlier ones were already
        // released in TryOrderNext.
        for (int i = released; i < batches.Count; i++)
        {
            ReleaseBatch(batches[i]);
        }
        batches.Clear();
        faceOrdered = bodyOrdered = released = 0;

        while (faceResults.Count > 0) faceResults.Dequeue().FreeDataArrays();
        while (bodyResults.Count > 0) bodyResults.Dequeue().FreeDataArrays();

        audioBatcher.Reset();
        // The running flags are cleared last, so that the next chain's first batches can be
        // ordered.
        faceInferenceRunning = bodyInferenceRunning = false;
    }

    private static void ReleaseBatch(AudioBatch batch)
    {
        batch.encodedBatch?.Dispose();
        batch.ReturnDataArrays();
    }

    private bool IsCurrent(string speechID)
    {
        return currentGenerationChain.State == GenerateChainState.InProgress && speechID.Equals(currentGenerationChain.SpeechID);
    }

    private void OnAudioBatchReady(AudioBatch batch)
    {
        // A batch from a stale speech, or one without an encoded batch, is released at once and
        // never enters the ordering list.
        if (!IsCurrent(batch.speechID) || batch.encodedBatch == null)
        {
            ReleaseBatch(batch);
            return;
        }
        batches.Add(batch);
        TryOrderNext();
    }

    /// <summary>
    /// Hands the next batch to each branch whose context is ready - ordering advances per
    /// branch. Every result frees one in-flight slot, which is how a branch's next context
    /// and batch start while this speech's other inferences are still running. Finished
    /// contexts and batches are released here, once both branches are done with them.
    /// </summary>
    private void TryOrderNext()
    {
        if (!faceInferenceRunning && faceContext != null && faceOrdered < batches.Count)
        {
            // The generator returns the context for the following batch right away. The context
            // just handed over is disposed and replaced, so each branch holds exactly one live
            // context.
            var nextFaceContext = Generator.GenerateFaceFromBatch(currentGenerationChain.SpeechID, faceContext,
                batches[faceOrdered], currentGenerationChain.Config, currentGenerationChain.CollectTiming);
            faceContext.Dispose();
            faceContext = nextFaceContext;
            faceInferenceRunning = true;
            faceOrdered++;
        }

        if (!bodyInferenceRunning && bodyContext != null && bodyOrdered < batches.Count)
        {
            var nextBodyContext = Generator.GenerateBodyFromBatch(currentGenerationChain.SpeechID, bodyContext,
                batches[bodyOrdered], currentGenerationChain.TargetPos, currentGenerationChain.TargetYaw,
                currentGenerationChain.Config, currentGenerationChain.CollectTiming);
            bodyContext.Dispose();
            bodyContext = nextBodyContext;
            bodyInferenceRunning = true;
            bodyOrdered++;
        }

        // A batch is released only after both branches have ordered it. With faceOrdered 3 and
        // bodyOrdered 1, only batch 0 is released, and batches 1 and 2 wait for the body branch.
        while (released < Math.Min(faceOrdered, bodyOrdered))
        {
            ReleaseBatch(batches[released]);
            released++;
        }
    }

    private void OnNativeResult(AnimationGenerationCPP.NativeResult result)
    {
        // Context results are checked separately in OnContextCreated, against the request ID as
        // well as the speech.
        if (result.generationType == AnimationGenerationController.AnimationGenerationType.Context)
        {
            OnContextCreated(result);
            return;
        }

        // Results for another speech, or of any other generation type, have their contexts and
        // data arrays freed and otherwise leave the pipeline untouched.
        if (!IsCurrent(result.speechID) || result.generationType != AnimationGenerationController.AnimationGenerationType.Inference)
        {
            result.faceContext?.Dispose();
            result.bodyContext?.Dispose();
            result.FreeDataArrays();
            return;
        }

        // One failed branch cancels the whole chain. The other branch's result, when it arrives,
        // is then dropped as not current.
        if (!result.success)
        {
            Debug.LogError($"Unity: generationResult.success == false, speechID: {result.speechID}, branch: {result.branch}");
            result.faceContext?.Dispose();
            result.bodyContext?.Dispose();
            currentGenerationChain.State = GenerateChainState.Cancelled;
            ClearBatchPipeline();
            return;
        }

        UnityInferenceLogger.Log($"DispatchingBatchToListener speechId:{result.speechID} branch:{result.branch}");
        if (result.branch == BatchBranch.face)
        {
            faceInferenceRunning = false;
            faceResults.Enqueue(result.face);
        }
        else
        {
            bodyInferenceRunning = false;
            bodyResults.Enqueue(result.body);
        }

        // Dispatching comes first: if that was the last pair, the pipeline is cleared and
        // TryOrderNext finds no contexts, so nothing new is ordered.
        DispatchPairedResults();
        TryOrderNext();
    }

    private void OnContextCreated(AnimationGenerationCPP.NativeResult result)
    {
        // The expected ID is chosen by branch, so a face result is checked only against the latest
        // face request.
        ulong currentContextRequestID = result.branch == BatchBranch.face ? faceContextRequestID : bodyContextRequestID;
        if (!IsCurrent(result.speechID) || result.contextRequestID != currentContextRequestID)
        {
            result.faceContext?.Dispose();
            result.bodyContext?.Dispose();
            return;
        }
        // Success with neither context present is treated as a failure.
        if (!result.success || (result.faceContext == null && result.bodyContext == null))
        {
            Debug.LogError($"Unity: failed to create {result.branch} generation context, speechID: {currentGenerationChain.SpeechID}");
            currentGenerationChain.State = GenerateChainState.Cancelled;
            ClearBatchPipeline();
            return;
        }

        if (result.branch == BatchBranch.face)
        {
            faceContext = result.faceContext;
        }
        else
        {
            bodyContext = result.bodyContext;
        }
        TryOrderNext();
    }

    private void DispatchPairedResults()
    {
        // The nth face result is paired with the nth body result. If either queue is empty, the
        // results wait for the other branch.
        while (faceResults.Count > 0 && bodyResults.Count > 0)
        {
            AnimationGenerationResult paired = AnimationGenerationResult.FromBatch(
                currentGenerationChain.SpeechID, faceResults.Dequeue(), bodyResults.Dequeue());
            if (paired.isLastGeneration)
            {
                // The chain is marked Finished and cleared before the listener runs. The clear
                // empties both queues, so the loop stops after the last pair.
                currentGenerationChain.State = GenerateChainState.Finished;
                ClearBatchPipeline();
            }
            listener?.OnSpeakingAnimationBatchReady(paired);
        }
    }
}
