/*
 * Owns an AnimationGenerationCPP generator for as long as the component exists. Init creates it,
 * sets its acceleration, loads its models with the component's destroy token and records the
 * outcome in ModelsLoaded. OnDestroy disposes it. The file also declares the generation-type enum,
 * whose extra names are aliases sharing the values of the three base members, and GenerationChain,
 * a plain holder for one chain's speech id, target, config, state and timing flag.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public class AnimationGenerationController : MonoBehaviour
{
    public enum AnimationGenerationType
    {
        SPEAKING,
        INBETWEEN,
        CONTEXT,
        /// <summary>
        /// Aliases have equal underlying values, so CREATE_CONTEXT == CONTEXT compares true and a
        /// switch can't list both.
        /// </summary>
        CREATE_CONTEXT = CONTEXT,
        Context = CONTEXT,
        GENERATE_VIDEO = SPEAKING,
        Inference = SPEAKING,
        IN_BETWEEN = INBETWEEN
    }

    public class GenerationChain : IGenerationChain
    {
        public string SpeechID { get; set; }
        public GenerationChainType GenerationType { get; set; }
        /// <summary>
        /// The field is readonly, but only the reference is fixed: the three elements can still be
        /// written.
        /// </summary>
        public readonly float[] TargetPos = new float[3];
        public float TargetYaw;
        public AnimationGenerationConfig Config;
        public GenerateChainState State { get; set; }
        public bool CollectTiming;
    }

    public bool ModelsLoaded { get; private set; }
    /// <summary>
    /// Always MODEL_3_0. It is the only model type for which AnimationGenerationSettings.GetConfig
    /// returns a filled config.
    /// </summary>
    public ModelType ModelType => ModelType.MODEL_3_0;

    private AnimationGenerationCPP generator;
    public AnimationGenerationCPP Generator => generator;

    public async Task Init(string acceleration)
    {
        generator = new AnimationGenerationCPP();
        // A null acceleration falls back to "auto".
        generator.SetAcceleration(acceleration ?? "auto");

        try
        {
            Debug.Log("[AnimationCPP] Local inference initializing");
            // destroyCancellationToken ties loading to the component: destroying it cancels the
            // load, which ends up in the cancellation catch below.
            await generator.LoadModelsAsync(destroyCancellationToken);
            ModelsLoaded = generator.IsLoaded;
            // Checked after ModelsLoaded is set, so a destroy that lands just as loading finishes
            // is still reported as a cancellation.
            destroyCancellationToken.ThrowIfCancellationRequested();
            Debug.Log("AnimationGeneration models loaded and warmed up successfully");
            Debug.Log("[AnimationCPP] Local inference initialized — models loaded from native plugin");
        }
        catch (OperationCanceledException)
        {
            Debug.LogWarning("AnimationGeneration model loading was cancelled");
        }
        catch (Exception e)
        {
            ModelsLoaded = false;
            Debug.LogError($"Failed to load AnimationGeneration models: {e.Message}");
        }
    }

    void OnDestroy()
    {
        // OnDestroy can run before Init or after a failed Init, hence the null-conditional.
        generator?.Dispose();
        generator = null;
    }
}
