/*
 * Renders one character performance to a video file as a batch job. It reads settings (from the
 * command line in a player build), loads and frames the character, and reads the input WAV. It
 * then gets animation either by generating it through animationConversationController or by
 * loading an existing BVH and CSV. It plays that animation in review mode while an FFmpeg adapter
 * records the camera, then writes the played audio as a WAV and, optionally, BVH and blendshape
 * CSV exports. Control runs Start → LoadAsync → StartProcess → RenderAsync → PlayGeneratedAsync or
 * PlayUsingExistingAnimationAsync. appData and the audio fields carry state between these steps,
 * and Update and LateUpdate drive the character once appData.characterData is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FFmpegOut;
using RenderApp.Recording;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

/// <summary>
/// Batch loop.
/// </summary>
public sealed partial class RenderAppLoop : MonoBehaviour
{
    /// <summary>
    /// Frame rate handed to the FFmpeg recorder; the recording length comes from the audio
    /// duration, not from a frame count.
    /// </summary>
    private const int EXPECTED_FPS = 30;
    /// <summary>
    /// Exit code ReportFatalError passes to Application.Quit in a player build; the successful path
    /// in RenderAsync quits with 0 instead.
    /// </summary>
    private const int ERROR_EXIT_CODE = 1;
    /// <summary>
    /// Upper bound on the wait for AllBatchesReady in PlayGeneratedAsync; 20 minutes is the 1200
    /// seconds shown in the progress logs.
    /// </summary>
    private const int SERVER_GENERATION_TIMEOUT_MINUTES = 20;
    /// <summary>
    /// Camera index treated as the face camera: when it is active, head aim is switched off and the
    /// generated body motion is frozen to its first frame.
    /// </summary>
    private const int FACE_CAMERA_INDEX = 1;

    /// <summary>
    /// Shared run state: processingConfiguration is written back after command-line parsing, and
    /// characterData is assigned only at the end of LoadAsync, which is what lets Update and
    /// LateUpdate start working.
    /// </summary>
    public RenderAppData appData;
    public RenderAppAnimationConversationController animationConversationController;

    /// <summary>
    /// Created in StartProcess over the loaded samples; RenderAsync reads its duration for the
    /// recorder, and the existing-animation path passes it along as the speech audio.
    /// </summary>
    private AIAudioData audioData;
    /// <summary>
    /// Raw WAV contents read in StartProcess; PlayGeneratedAsync passes both the samples and this
    /// rate to StartGeneration.
    /// </summary>
    private int audioSampleRate;
    private float[] audioSamples;

    /// <summary>
    /// Releases the shared storage that CreateOnSharedArray uses in StartProcess.
    /// </summary>
    private void OnDestroy()
    {
        AIAudioData.DisposeShared();
    }

    /// <summary>
    /// Start is async void, so no caller can await it; the catch is the only place a LoadAsync
    /// failure is seen, and it goes to ReportFatalError.
    /// </summary>
    public async void Start()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception e)
        {
            ReportFatalError(e);
        }
    }

    private async Task LoadAsync()
    {
        // The configuration is parsed and validated in a local and then stored back, so every
        // later step reads the final values from appData.
        RenderAppData.ProcessingConfiguration configuration = appData.processingConfiguration;
        // In the editor this returns at once and the inspector values are used unchanged; in a
        // player build the arguments replace them.
        PopulateConfigurationFromCommandLine(ref configuration);
        // Validation runs before any asset is loaded, so bad arguments fail before the character
        // is instantiated; it also creates the output directory when that is missing.
        ValidateSettings(configuration);
        appData.processingConfiguration = configuration;

        // Load character
        string id = configuration.characterId;
        CharacterData characterData = await LoadCharacter(id, appData.characterPrefabsCollection);

        SetRenderer(appData.characterPrefabsCollection.GetRenderer(id), appData.camera);

        // The follow framing reference is taken from the reference binding pose, and then both
        // cameras are fitted to the loaded character.
        CameraFramingReference followReference =
            RenderAppCameraFraming.CaptureFollowReference(appData.followCamera, appData.referenceBindingPose);
        RenderAppCameraFraming.FitFollowCamera(appData.followCamera, followReference, characterData);
        RenderAppCameraFraming.FitFaceCamera(appData.faceCamera, appData.faceHeadFrameFraction, characterData);

        Debug.Log($"[RenderApp] Setting active camera index: {configuration.cameraIndex}");
        // The face-camera test below reads currentCameraIndex back from the controller instead of
        // trusting the configured index.
        appData.activeCameraController.ChangeActive(configuration.cameraIndex, true);

        // If face camera is used, turn off head aim.
        bool isFaceCameraUsed = appData.activeCameraController.currentCameraIndex == FACE_CAMERA_INDEX;

        Debug.Log($"[RenderApp] Setting RBF active: {configuration.rbfActive}");
        characterData.animationData.applyRBF = configuration.rbfActive;
        // Head aim is only touched when the character has gaze data with a head aim config; with
        // the face camera it is forced off whatever headAimEnabled says.
        if (characterData.gazeData != null && characterData.gazeData.headAimConfig != null)
        {
            if (isFaceCameraUsed)
            {
                characterData.gazeData.headAimConfig.enabled = false;
            }
            else
            {
                Debug.Log($"[RenderApp] Setting head aim enabled: {configuration.headAimEnabled}");
                characterData.gazeData.headAimConfig.enabled = configuration.headAimEnabled;
            }
        }

        // Init runs before characterData is published in appData, because Update and LateUpdate
        // begin driving the character as soon as that field is non-null.
        AICharacterController.Init(characterData, appData.camera);

        appData.characterData = characterData;

        Debug.Log($"[RenderApp] OnCharacterLoaded: {id}");

        // StartProcess is async void and is not awaited, so its failures never reach Start's
        // catch; StartProcess reports them through its own handlers.
        StartProcess();
    }

    /// <summary>
    /// Runs every frame but does nothing until LoadAsync has set characterData.
    /// </summary>
    private void Update()
    {
        CharacterData characterData = appData.characterData;
        if (characterData != null)
        {
            AICharacterController.UpdateCharacter(characterData, appData.camera);
        }
    }

    /// <summary>
    /// Same gating as Update; the late pass runs only for a loaded character.
    /// </summary>
    private void LateUpdate()
    {
        CharacterData characterData = appData.characterData;
        if (characterData != null)
        {
            AICharacterController.LateUpdateCharacter(characterData);
        }
    }

    /// <summary>
    /// Loads the WAV, sizes the playback buffer, waits half a second, renders, and then writes the
    /// optional exports. Inner failures are reported and swallowed; setup failures are reported and
    /// rethrown.
    /// </summary>
    private async void StartProcess()
    {
        try
        {
            RenderAppData.ProcessingConfiguration configuration = appData.processingConfiguration;
            // Load audio file
            try
            {
                (audioSamples, audioSampleRate) = WavFileReader.Read(configuration.wavPath);
                // A rate of zero or below would make the duration division meaningless, so it is
                // rejected as invalid data.
                if (audioSampleRate <= 0)
                {
                    throw new InvalidDataException($"Invalid WAV sample rate: {audioSampleRate}");
                }

                Debug.Log($"[RenderApp] Loaded WAV samples={audioSamples.Length} sampleRate={audioSampleRate} " +
                          $"duration={audioSamples.Length / (float)audioSampleRate:F3}s");
            }
            catch (Exception e)
            {
                // Logs the failing path, then rethrows into the outer catch, which reports the
                // fatal error and rethrows again.
                Debug.LogError($"An error while reading wav at {configuration.wavPath}");
                Debug.LogException(e);
                throw;
            }

            audioData = AIAudioData.CreateOnSharedArray(audioSamples, audioSamples.Length, audioSampleRate);

            // Static buffer length in whole seconds with 25% headroom over the audio, e.g. 10 s of
            // audio gives ceil(12.5) = 13. Being static, it applies to every
            // CharacterAnimationData.
            CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC =
                (int)math.ceil(audioData.GetDuration() * 1.25f);

            // destroyCancellationToken is cancelled when this behaviour is destroyed, which stops
            // the delay and the render steps.
            CancellationToken token = this.destroyCancellationToken;
            try
            {
                Debug.Log("[RenderApp] waiting 0.5s before RenderAsync");
                await Task.Delay(TimeSpan.FromSeconds(0.5), token);
                Debug.Log("[RenderApp] Starting RenderAsync");
                await RenderAsync(configuration, token);
                // A cancelled run returns without writing the BVH or CSV exports.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Save BVH and blendshape CSV
                SaveExtraArtifacts(configuration);
            }
            catch (Exception e)
            {
                // Failures inside rendering are reported here and not rethrown, so the outer catch
                // only sees failures from WAV loading and buffer setup.
                ReportFatalError(e);
                return;
            }
        }
        catch (Exception e)
        {
            ReportFatalError(e);
            throw;
        }
    }

    /// <summary>
    /// Instantiates the loaded asset and clears its animator controller. It then clones that
    /// modified instance, so the clone is also created without a controller, and destroys the first
    /// instance. The asset's root must carry CharacterData.
    /// </summary>
    public static async Task<CharacterData> LoadCharacter(
        string characterId,
        CharacterPrefabsCollection characterPrefabsCollection)
    {
        GameObject instance = UnityEngine.Object.Instantiate(
            await characterPrefabsCollection.LoadCharacterAsset(characterId),
            Vector3.zero, Quaternion.identity);

        CharacterData characterData = instance.GetComponent<CharacterData>();

        characterData.animationData.animator.runtimeAnimatorController = null;

        CharacterData charData = UnityEngine.Object.Instantiate(characterData.gameObject, Vector3.zero,
            Quaternion.identity).GetComponent<CharacterData>();
        // DestroyImmediate removes the first instance at once, so only the returned clone remains
        // in the scene.
        UnityEngine.Object.DestroyImmediate(instance.gameObject);
        return charData;
    }

    /// <summary>
    /// In the editor the exception is only logged. In a player build its message also goes to
    /// standard output and the application quits with ERROR_EXIT_CODE.
    /// </summary>
    private static void ReportFatalError(Exception e)
    {
        Debug.LogException(e);
        if (!Application.isEditor)
        {
            Console.WriteLine(e.Message);
            Application.Quit(ERROR_EXIT_CODE);
        }
    }

    /// <summary>
    /// Reuses an existing UnityCharacterAudioPlayer or adds one, wires it to the character's
    /// aiAudioSource, and stores it on characterData so later playback can find it.
    /// </summary>
    private static void InitAudioPlayer(CharacterData characterData)
    {
        UnityCharacterAudioPlayer characterAudioPlayer =
            characterData.gameObject.GetComponent<UnityCharacterAudioPlayer>();
        if (characterAudioPlayer == null)
        {
            characterAudioPlayer = characterData.gameObject.AddComponent<UnityCharacterAudioPlayer>();
        }

        characterAudioPlayer.audioSource = characterData.aiAudioSource;
        characterData.characterAudioPlayer = characterAudioPlayer;
    }

    /// <summary>
    /// Prepares the controller, obtains animation for the selected mode, switches the graph to
    /// review playback, records video while it plays, writes the played audio, and quits in a
    /// player build. It checks for cancellation after each await.
    /// </summary>
    private async Task RenderAsync(RenderAppData.ProcessingConfiguration processingConfiguration,
        CancellationToken cancellationToken)
    {
        Debug.Log("[RenderApp] RenderAsync entered");

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // verbose maps to native log level 1, otherwise 0.
        NativeApiDelegateImpl.SwitchLogLevel(processingConfiguration.verbose ? 1 : 0);

        Debug.Log("[RenderApp] InitAudioPlayer");
        InitAudioPlayer(appData.characterData);

        Debug.Log("[RenderApp] ConfigureServerGenerationSettings");
        // Server use is decided from the configuration here, before Init is called.
        ConfigureGenerationController(animationConversationController, processingConfiguration);

        // A null acceleration is passed to Init as an empty string.
        string acceleration = processingConfiguration.acceleration ?? string.Empty;
        Debug.Log("[RenderApp] Calling animationConversationController.Init with acceleration=" + acceleration +
                  "...");
        await animationConversationController.Init(
            acceleration,
            processingConfiguration.rbfActive,
            appData.characterData);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        Debug.Log("[RenderApp] animationConversationController.Init completed");

        // Generate and UseExisting both continue to recording. GenerateDebug generates, starts
        // review playback inside PlayGeneratedAsync, and returns without recording, writing the
        // WAV or quitting.
        switch (processingConfiguration.animationMode.type)
        {
            case RenderAppData.AnimationMode.Type.Generate:
                Debug.Log("[RenderApp] Starting PlayGeneratedAsync");
                await PlayGeneratedAsync(processingConfiguration, cancellationToken);
                Debug.Log("[RenderApp] PlayGeneratedAsync completed");
                break;
            case RenderAppData.AnimationMode.Type.UseExisting:
                Debug.Log("[RenderApp] Starting PlayUsingExistingAnimationAsync");
                // Runs synchronously despite its name; it loads files and queues the animation
                // before recording starts.
                PlayUsingExistingAnimationAsync(processingConfiguration, appData.characterData);
                break;
            case RenderAppData.AnimationMode.Type.GenerateDebug:
                await PlayGeneratedAsync(processingConfiguration, cancellationToken);
                return;
            default:
                // Any other mode value aborts the render through StartProcess's inner catch.
                throw new ArgumentOutOfRangeException();
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Review playback is started and unpaused before the progress reset and mixer change
        // below.
        AICharacterController.StartReviewPlayback(appData.characterData);
        PlayReview();

        CharacterAnimationData animationData = appData.characterData.animationData;
        AnimationJobData animationJobData = animationData.aiJobData;
        // Reset the playback progress to the start
        if (animationJobData.currentPlaybackProgress.IsCreated)
        {
            // Playback restarts from zero only when the native progress container exists.
            animationJobData.currentPlaybackProgress.Value = 0.0f;
        }

        // Point the mixer fully at the review input (input 1)
        if (animationData.mixerWithReview.IsValid())
        {
            // Input 0 gets weight 0 and input 1 weight 1, so the mixer output comes only from the
            // review input.
            animationData.mixerWithReview.SetInputWeight(0, 0.0f);
            animationData.mixerWithReview.SetInputWeight(1, 1.0f);
        }
        if (animationData.graph.IsValid())
        {
            // Evaluate once so the new weights take effect
            animationData.graph.Evaluate(0.0f);
        }

        // Two frames are allowed to end, each followed by a cancellation check, before the
        // recorder is created.
        await Awaitable.EndOfFrameAsync(cancellationToken);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }


        await Awaitable.EndOfFrameAsync(cancellationToken);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The played-audio WAV is named by appending to the video path, e.g. "out/clip.mp4"
        // becomes "out/clip.mp4.wav".
        string outputWavPath = processingConfiguration.outputPath + ".wav";
        // The duration is the input audio's length at EXPECTED_FPS. The audio track is the source
        // WAV when useSourceWavInOutput is set, otherwise the WAV written below. macOS editor and
        // player builds use the H264_MacOS preset, and every other platform uses None.
        VideoRecordingFFmpegAdapter.Params videoRecordingParams = new VideoRecordingFFmpegAdapter.Params
        {
            duration = audioData.GetDuration(),
            fps = EXPECTED_FPS,
            width = processingConfiguration.width,
            height = processingConfiguration.height,
            outputPath = processingConfiguration.outputPath,
            wavPath = appData.useSourceWavInOutput
                ? processingConfiguration.wavPath
                : outputWavPath,
            preset = Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer
                ? FFmpegPreset.H264_MacOS
                : FFmpegPreset.None,
        };

        using (VideoRecordingFFmpegAdapter adapter = new VideoRecordingFFmpegAdapter(in videoRecordingParams,
                   appData.camera))
        {
            // The played-audio WAV is written only after recording has finished, and the adapter
            // is disposed after that write.
            await adapter.WaitForFinish(cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The WAV uses the character's expected sample rate as a single channel, not the input
            // file's rate.
            int sampleRate = CharacterData.EXPECTED_AUDIO_SAMPLE_RATE;
            int channels = 1;
            // Three audio frames of silence are placed ahead of the review audio by
            // LoadPlayedAudioSamples.
            int paddingInFrames = 3;
            File.WriteAllBytes(
                outputWavPath,
                ToWavConverter.Save(
                    LoadPlayedAudioSamples(animationData, paddingInFrames).ToList(),
                    sampleRate, channels));
        }

        Debug.Log("Wav sample count " + audioData.audioSamples.Length);
        // In the editor the run stays open after rendering; a player build exits with code 0.
        if (!Application.isEditor)
        {
            Application.Quit(0);
        }
    }

    /// <summary>
    /// Loads the played audio samples, preceded by silent padding.
    /// </summary>
    private static NativeArray<float> LoadPlayedAudioSamples(CharacterAnimationData animationData,
        int paddingInFrames)
    {
        // Builds silence followed by the review audio. padding is paddingInFrames times the audio
        // frame length; with 3 frames and a frame length of 800, 2400 zeros come first.
        BlendShapesJobData blendShapesJobData = animationData.aiJobData.blendShapesJobData;
        int padding = paddingInFrames * CharacterData.EXPECTED_AUDIO_FRAME_LENGTH;
        // Capacity is set to review length plus padding up front, so both appends fit without
        // growing; the list is persistently allocated.
        NativeList<float> playedAudio = new NativeList<float>(
            blendShapesJobData.reviewAudio.Length + padding,
            Allocator.Persistent);
        {
            float zero = 0.0f;
            playedAudio.AddReplicate(in zero, padding);
            playedAudio.AddRange(
                blendShapesJobData.reviewAudio.AsArray());
        }
        // The returned array is a view over the list's buffer, not a separate copy.
        return playedAudio.AsArray();
    }

    private static void ConfigureGenerationController(
        RenderAppAnimationConversationController controller,
        in RenderAppData.ProcessingConfiguration processingConfiguration)
    {
        // Server mode needs both a non-blank base URL and a non-blank JWT; ValidateSettings has
        // already rejected configurations with only one of them.
        controller.runOnServer =
            !string.IsNullOrWhiteSpace(processingConfiguration.serverBaseUrl) &&
            !string.IsNullOrWhiteSpace(processingConfiguration.serverJwt);

        if (!controller.runOnServer)
        {
            return;
        }

        ServerAnimationGenerationSettings serverSettings =
            controller.serverAnimationGenerationController.serverGenerationSettings;
        // Only the serverBaseUrl_onnx_3_0 setting receives the URL.
        serverSettings.serverBaseUrl_onnx_3_0 = processingConfiguration.serverBaseUrl;
        if (!string.IsNullOrWhiteSpace(processingConfiguration.serverJwt))
        {
            serverSettings.serverJwt = processingConfiguration.serverJwt;
        }
    }

    /// <summary>
    /// Writes the review buffers as BVH and blendshape CSV, each only when its output path is
    /// non-blank. Frame counts come from dividing the flat buffers by the per-frame length; integer
    /// division drops any partial trailing frame.
    /// </summary>
    private void SaveExtraArtifacts(RenderAppData.ProcessingConfiguration processingConfiguration)
    {
        CharacterAnimationData characterAnimationData = appData.characterData.animationData;
        NativeArray<float> reviewPositions = characterAnimationData.aiJobData.reviewPositions.AsArray();
        NativeArray<float> reviewRotations = characterAnimationData.aiJobData.reviewRotations.AsArray();
        NativeArray<float> reviewWeights =
            characterAnimationData.aiJobData.blendShapesJobData.reviewWeights.AsArray();
        int positionsFrameLength = characterAnimationData.PositionsFrameLength;
        // For example, 9000 position floats at 30 floats per frame give 300 animation frames.
        int animationFrameCount = reviewPositions.Length / positionsFrameLength;
        // The blendshape frame count is computed separately from the weights buffer, so it may
        // differ from the animation frame count.
        int blendshapeFrameCount = reviewWeights.Length / CharacterAnimationData.BLEND_SHAPES_COUNT;

        if (!string.IsNullOrWhiteSpace(processingConfiguration.outputBvhPath))
        {
            string bvh = RuntimeAnimationExportUtility.ExportToBVH(
                new AIAnimationData(
                    reviewPositions,
                    reviewRotations,
                    animationFrameCount));
            File.WriteAllText(processingConfiguration.outputBvhPath, bvh);
        }

        if (!string.IsNullOrWhiteSpace(processingConfiguration.outputCsvPath))
        {
            string csv = RuntimeAnimationExportUtility.ExportBlendshapes(
                new AIBlendShapesData
                {
                    weights = reviewWeights,
                    frameCount = blendshapeFrameCount
                },
                characterAnimationData.face,
                characterAnimationData.blendShapeMapping);
            File.WriteAllText(processingConfiguration.outputCsvPath, csv);
        }
    }

    /// <summary>
    /// Starts generation and polls until the controller reports all batches ready, cancellation
    /// occurs, or the 20-minute timeout hits. It then flushes batches to review and applies the
    /// face-camera freeze.
    /// </summary>
    private async Task PlayGeneratedAsync(RenderAppData.ProcessingConfiguration processingConfiguration,
        CancellationToken cancellationToken)
    {
        RenderAppData.GenerationRequest request = processingConfiguration.animationMode.generationRequest;
        // A new settings object is built from the request for every call.
        animationConversationController.generationSettings = CreateGenerationSettings(request);

        bool allBatchesReady = false;

        // The flag is set by the event handler and read by the polling loop below; the handler is
        // removed in the finally block.
        Action onAllBatchesReady = () => allBatchesReady = true;
        // Without a start-pose BVH path, startPose stays null and StartGeneration receives null;
        // the start face frames below follow the same rule.
        float[] startPose = null;
        string startPoseBvhPath = request.startPoseBvhPath;
        if (!string.IsNullOrWhiteSpace(startPoseBvhPath))
        {
            startPose = GetStartPose(startPoseBvhPath,
                request.startPoseFrameIndex,
                request.startPoseUseRandomFrame,
                request.seed, appData.characterData);
        }

        float[] startFaceFramesOutput = null;
        string startBlendshapesCsvPath = request.startBlendshapesCsvPath;
        if (!string.IsNullOrWhiteSpace(startBlendshapesCsvPath))
        {
            startFaceFramesOutput = GetStartFaceFrames(startBlendshapesCsvPath,
                request.startBlendshapesFrameIndex,
                request.startBlendshapesUseRandomFrame,
                request.seed);
        }

        try
        {
            // Subscribing before StartGeneration ensures the event is not missed if it is raised
            // during the start call itself.
            animationConversationController.AllBatchesReady += onAllBatchesReady;
            // Each run uses a fresh conversation ID.
            string conversationID = Guid.NewGuid().ToString();

            animationConversationController.StartGeneration(conversationID, audioSamples, audioSampleRate,
                request.useAudioBatchProcessing, request.batchSize, startPose, startFaceFramesOutput);

            // Wait until batched AI inference is over
            using (CancellationTokenSource timeoutCts =
                   new CancellationTokenSource(TimeSpan.FromMinutes(SERVER_GENERATION_TIMEOUT_MINUTES)))
            {
                Stopwatch waitStopwatch = Stopwatch.StartNew();
                int lastLogSeconds = 0;
                int timeoutTotalSeconds = SERVER_GENERATION_TIMEOUT_MINUTES * 60;

                // The loop yields between checks instead of blocking, so the main thread keeps
                // running while batches arrive.
                while (!allBatchesReady)
                {
                    // External cancellation returns quietly with nothing flushed, while a timeout
                    // throws.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (timeoutCts.IsCancellationRequested)
                    {
                        Debug.LogError(
                            $"[RenderApp] Animation generation timed out after " +
                            $"{SERVER_GENERATION_TIMEOUT_MINUTES} minutes");
                        // Cancel the in-flight server request chain before giving up.
                        animationConversationController.serverAnimationGenerationController
                            .CancelCurrentGenerationChain();
                        // Thrown after the server chain is cancelled; StartProcess's inner catch
                        // reports it as fatal.
                        throw new TimeoutException(
                            $"Animation generation timed out after " +
                            $"{SERVER_GENERATION_TIMEOUT_MINUTES} minutes. " +
                            "No response received from the animation server.");
                    }

                    int elapsedSeconds = (int)waitStopwatch.Elapsed.TotalSeconds;
                    // Progress is logged at most once per 60 s: a check at 61 s logs and sets
                    // lastLogSeconds to 61, and the next log comes at 121 s or later.
                    if (elapsedSeconds >= lastLogSeconds + 60)
                    {
                        Debug.Log(
                            $"[RenderApp] Waiting for server animation generation... " +
                            $"{elapsedSeconds}s/{timeoutTotalSeconds}s elapsed");
                        lastLogSeconds = elapsedSeconds;
                    }

                    await Task.Yield();
                }
                

                // Generated batches reach the review buffers only after every batch is ready, so
                // FreezeBodyToFirstFrame operates on the complete animation.
                animationConversationController.FlushBatchesToReview();

                // For faceCam
                if (appData.activeCameraController.currentCameraIndex == FACE_CAMERA_INDEX)
                {
                    FreezeBodyToFirstFrame(appData.characterData.animationData);
                }

                if (processingConfiguration.animationMode.type ==
                    RenderAppData.AnimationMode.Type.GenerateDebug)
                {
                    AICharacterController.StartReviewPlayback(appData.characterData);
                    PlayReview();
                }
            }
        }
        finally
        {
            animationConversationController.AllBatchesReady -= onAllBatchesReady;
        }
    }

    /// <summary>
    /// Overwrites every frame after frame 0 with frame 0's positions and rotations, so the body
    /// holds still. The frame count is taken from the positions buffer and also used to index
    /// rotations.
    /// </summary>
    private static void FreezeBodyToFirstFrame(CharacterAnimationData animationData)
    {
        NativeList<float> positions = animationData.aiJobData.reviewPositions;
        NativeList<float> rotations = animationData.aiJobData.reviewRotations;
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;
        int frameCount = positions.Length / positionsFrameLength;

        for (int frame = 1; frame < frameCount; frame++)
        {
            for (int i = 0; i < positionsFrameLength; i++)
            {
                positions[frame * positionsFrameLength + i] = positions[i];
            }

            for (int i = 0; i < rotationsFrameLength; i++)
            {
                rotations[frame * rotationsFrameLength + i] = rotations[i];
            }
        }
    }

    /// <summary>
    /// Unpausing review playback is the only thing this does; StartReviewPlayback is called before
    /// it on both paths.
    /// </summary>
    private void PlayReview()
    {
        appData.characterData.reviewModeData.reviewPlaybackPaused = false;
    }

    /// <summary>
    /// Creates a new ScriptableObject each call and copies the request's styles, denoise steps and
    /// seed into modelSettings_3_0.
    /// </summary>
    private static AnimationGenerationSettings CreateGenerationSettings(
        in RenderAppData.GenerationRequest request)
    {
        AnimationGenerationSettings generationSettings =
            ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        generationSettings.modelSettings_3_0.animationStyle = request.animationStyle;
        generationSettings.modelSettings_3_0.faceAnimationStyle = request.faceAnimationStyle;
        generationSettings.modelSettings_3_0.bodyDenoiseSteps = request.stepsBody;
        generationSettings.modelSettings_3_0.faceDenoiseSteps = request.stepsFace;
        generationSettings.modelSettings_3_0.seed = request.seed;
        return generationSettings;
    }

    /// <summary>
    /// Loads animation and blendshapes from files, pairs them with the loaded input audio as one
    /// speech batch, and flushes it straight to review.
    /// </summary>
    private void PlayUsingExistingAnimationAsync(RenderAppData.ProcessingConfiguration processingConfiguration,
        CharacterData characterData)
    {
        CreateAIData(
            characterData,
            processingConfiguration.animationMode.existingAnimationPaths,
            out AIAnimationData aiAnimationData,
            out AIBlendShapesData aiBlendShapesData);

        AISpeechData speechData = new AISpeechData
        {
            blendShapesData = aiBlendShapesData,
            animationData = aiAnimationData,
            audioData = audioData,
        };

        animationConversationController.AddBatch(speechData);
        animationConversationController.FlushBatchesToReview();
    }

    /// <summary>
    /// The BVH file must exist, since ReadAllText throws otherwise. A missing CSV is allowed and
    /// yields dummy blendshape data in its place.
    /// </summary>
    private static void CreateAIData(
        CharacterData characterData,
        in RenderAppData.ExistingAnimationPaths animationPaths,
        out AIAnimationData animationData,
        out AIBlendShapesData blendShapesData)
    {
        string json = File.ReadAllText(animationPaths.bvhPath);

        AnimationBuffers animationBuffers = BufferParsingUtil.CreateAnimationBuffersOrDefault(
            characterData.animationData.bonesMapping, json);
        animationData = BufferParsingUtil.GetAIAnimationData(animationBuffers, characterData);

        if (File.Exists(animationPaths.csvPath))
        {
            string csvJson = File.ReadAllText(animationPaths.csvPath);
            blendShapesData = BufferParsingUtil.LoadBlendShapesData(csvJson);
        }
        else
        {
            blendShapesData = BufferParsingUtil.CreateDummyBlendShapesData();
        }
    }

    /// <summary>
    /// Reads a BVH, requires at least five frames, chooses a five-frame window, and converts each
    /// frame into one AI keyframe. The result holds 5 × GetAIKeyframeLength floats.
    /// </summary>
    private static float[] GetStartPose(
        string bvhPath,
        int startFrameIndex,
        bool randomStartFrameIndex,
        int seed,
        CharacterData characterData)
    {
        string json = File.ReadAllText(bvhPath);

        CharacterAnimationData characterAnimationData = characterData.animationData;
        BonesMapping mapping = characterAnimationData.bonesMapping;
        BvhAnimation originalAnimation = new BvhAnimation(json);

        const int requestedFrameCount = 5;
        if (originalAnimation.FrameCount < requestedFrameCount)
        {
            throw new ArgumentException(
                $"Start pose BVH at {bvhPath} has {originalAnimation.FrameCount} frames; need at least " +
                $"{requestedFrameCount}.");
        }
        startFrameIndex = PickStartFrameIndex(
            originalAnimation.FrameCount,
            startFrameIndex,
            randomStartFrameIndex,
            seed,
            requestedFrameCount
        );

        Debug.Log($"[RenderApp] Using start frame index {startFrameIndex}");

        int ai_keyframeLength = AnimationGeneratorDataConverter.GetAIKeyframeLength();
        float[] aiKeyframesOutput = new float[requestedFrameCount * ai_keyframeLength];

        int positionsFrameLength = characterAnimationData.PositionsFrameLength;
        int rotationsFrameLength = characterAnimationData.RotationsFrameLength;
        // Fill kf buffer
        for (int k = 0; k < requestedFrameCount; k++)
        {
            // Each window frame is extracted on its own (count 1) and written to keyframe slot k.
            BvhAnimation.WriteToBuffer(
                startFrameIndex + k,
                1,
                originalAnimation,
                mapping.bindingPose.skeletonDef,
                out float[] positions,
                out float[] rotations);

            AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(
                positions,
                rotations,
                characterAnimationData.bindingPoseOffsets,
                0,
                positionsFrameLength,
                rotationsFrameLength,
                aiKeyframesOutput,
                k);
        }

        return aiKeyframesOutput;
    }

    /// <summary>
    /// Copies a four-frame window of blendshape weights from a CSV into a flat array of 4 ×
    /// BLEND_SHAPES_COUNT floats. The loaded weights are disposed in the finally block, even when
    /// the frame check throws.
    /// </summary>
    private static float[] GetStartFaceFrames(
        string csvPath,
        int startFrameIndex,
        bool randomStartFrameIndex,
        int seed)
    {
        AIBlendShapesData blendShapesData =
            BufferParsingUtil.LoadBlendShapesData(File.ReadAllText(csvPath));
        try
        {
            int blendShapesCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
            const int requestedFrameCount = 4;
            if (blendShapesData.frameCount < requestedFrameCount)
            {
                throw new ArgumentException(
                    $"Blendshapes CSV at {csvPath} has {blendShapesData.frameCount} frames; need at least " +
                    $"{requestedFrameCount}.");
            }

            startFrameIndex = PickStartFrameIndex(
                blendShapesData.frameCount,
                startFrameIndex,
                randomStartFrameIndex,
                seed,
                requestedFrameCount);

            Debug.Log($"[RenderApp] Using start blendshapes frame index {startFrameIndex}");

            float[] frames = new float[requestedFrameCount * blendShapesCount];
            // The source offset is startFrameIndex times the blendshape count, so the copy begins
            // at the first weight of the chosen frame.
            NativeArray<float>.Copy(
                blendShapesData.weights,
                startFrameIndex * blendShapesCount,
                frames,
                0,
                requestedFrameCount * blendShapesCount);
            return frames;
        }
        finally
        {
            if (blendShapesData.weights.IsCreated)
            {
                blendShapesData.weights.Dispose();
            }
        }
    }

    /// <summary>
    /// Treats requestedIndex as the last frame of the window and returns its first frame. With 100
    /// frames and a window of 5, index 10 gives 6 (frames 6–10), index 200 is clamped to 95, and
    /// index 2 gives 0 with no clamp applied.
    /// </summary>
    private static int PickStartFrameIndex(
        int frameCount,
        int requestedIndex,
        bool random,
        int seed,
        int requestedFrameCount)
    {
        // Shifting back by requestedFrameCount − 1 makes the requested frame the final one in the
        // window; results below zero become 0.
        requestedIndex = math.max(0, requestedIndex - requestedFrameCount + 1);
        if (random || requestedIndex > 0)
        {
            if (random)
            {
                // Unity.Mathematics.Random needs a non-zero state, so seeds of 1 or below all
                // become 1 and produce the same frame.
                seed = math.max(seed, 1);
                Unity.Mathematics.Random random01 = new Unity.Mathematics.Random((uint)seed);
                // The upper bound is exclusive, so with 100 frames and a window of 5 the random
                // start ranges over 0–94.
                requestedIndex = random01.NextInt(0, frameCount - requestedFrameCount);
            }

            requestedIndex = math.clamp(
                requestedIndex,
                0,
                frameCount - requestedFrameCount);
        }

        return requestedIndex;
    }

    /// <summary>
    /// Get API user inputs from command line arguments
    /// </summary>
    /// <param name="processingConfiguration"></param>
    /// <exception cref="ArgumentException"></exception>
    private static void PopulateConfigurationFromCommandLine(
        ref RenderAppData.ProcessingConfiguration processingConfiguration)
    {
        if (Application.isEditor)
        {
            return;
        }

        // args[0] is the executable, so both the logging and the parse loop start after it.
        string[] args = Environment.GetCommandLineArgs();

        // In a player build the configuration is rebuilt from Default with every path cleared, so
        // only the arguments can supply paths.
        processingConfiguration = RenderAppData.ProcessingConfiguration.Default;
        processingConfiguration.outputPath = null;
        processingConfiguration.wavPath = null;
        processingConfiguration.outputBvhPath = null;
        processingConfiguration.outputCsvPath = null;
        processingConfiguration.animationMode.existingAnimationPaths.csvPath = null;
        processingConfiguration.animationMode.existingAnimationPaths.bvhPath = null;
        processingConfiguration.animationMode.generationRequest.startPoseBvhPath = null;
        processingConfiguration.animationMode.generationRequest.startBlendshapesCsvPath = null;

        int i = 1;

        // Each value that follows --server-jwt is masked before the arguments are logged.
        string[] loggedArgs = args.Skip(1).ToArray();
        for (int j = 1; j < loggedArgs.Length; j++)
        {
            if (loggedArgs[j - 1] == "--server-jwt")
            {
                loggedArgs[j] = "***";
            }
        }

        Debug.Log("Arguments are: " + string.Join("|", loggedArgs));

        while (i < args.Length)
        {
            string arg = args[i];

            // Each option consumes itself and the next argument. A trailing option with no value
            // throws IndexOutOfRangeException, and int.Parse throws on non-numeric values. Boolean
            // options are true only when the value lower-cases to "true"; anything else sets
            // false.
            switch (arg)
            {
                case "--wav":
                    processingConfiguration.wavPath = args[i + 1];
                    i += 2;
                    break;
                case "--output" or "-o":
                    processingConfiguration.outputPath = args[i + 1];
                    i += 2;
                    break;
                case "--scene" or "-s":
                    processingConfiguration.characterId = args[i + 1];
                    i += 2;
                    break;
                case "--rbf-active":
                    processingConfiguration.rbfActive = args[i + 1].ToLower() == "true";
                    i += 2;
                    break;
                case "--head-aim":
                    processingConfiguration.headAimEnabled = args[i + 1].ToLower() == "true";
                    i += 2;
                    break;
                case "--width":
                    processingConfiguration.width = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--height":
                    processingConfiguration.height = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--bvh":
                    processingConfiguration.animationMode.existingAnimationPaths.bvhPath = args[i + 1];
                    i += 2;
                    break;
                case "--output-bvh-path":
                    processingConfiguration.outputBvhPath = args[i + 1];
                    i += 2;
                    break;
                case "--output-csv-path":
                    processingConfiguration.outputCsvPath = args[i + 1];
                    i += 2;
                    break;
                case "--start-pose-bvh":
                    processingConfiguration.animationMode.generationRequest.startPoseBvhPath = args[i + 1];
                    i += 2;
                    break;
                case "--start-pose-frame-index":
                    processingConfiguration.animationMode.generationRequest.startPoseFrameIndex =
                        int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--start-blendshapes-csv":
                    processingConfiguration.animationMode.generationRequest.startBlendshapesCsvPath =
                        args[i + 1];
                    i += 2;
                    break;
                case "--start-blendshapes-frame-index":
                    processingConfiguration.animationMode.generationRequest.startBlendshapesFrameIndex =
                        int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--start-blendshapes-use-random-frame":
                    processingConfiguration.animationMode.generationRequest.startBlendshapesUseRandomFrame =
                        args[i + 1].ToLower() == "true";
                    i += 2;
                    break;
                case "--csv":
                    processingConfiguration.animationMode.existingAnimationPaths.csvPath = args[i + 1];
                    i += 2;
                    break;
                case "--steps-body":
                    processingConfiguration.animationMode.generationRequest.stepsBody = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--steps-face":
                    processingConfiguration.animationMode.generationRequest.stepsFace = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--seed":
                    processingConfiguration.animationMode.generationRequest.seed = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--animation-style":
                    processingConfiguration.animationMode.generationRequest.animationStyle =
                        int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--face-animation-style":
                    processingConfiguration.animationMode.generationRequest.faceAnimationStyle =
                        int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--use-audio-batch":
                    processingConfiguration.animationMode.generationRequest.useAudioBatchProcessing =
                        args[i + 1].ToLower() == "true";
                    i += 2;
                    break;
                case "--start-pose-use-random-frame":
                    processingConfiguration.animationMode.generationRequest.startPoseUseRandomFrame =
                        args[i + 1].ToLower() == "true";
                    i += 2;
                    break;
                case "--batch-size":
                    processingConfiguration.animationMode.generationRequest.batchSize = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                case "--server-base-url":
                    processingConfiguration.serverBaseUrl = args[i + 1];
                    i += 2;
                    break;
                case "--acceleration":
                    processingConfiguration.acceleration = args[i + 1];
                    i += 2;
                    break;
                case "--server-jwt":
                    processingConfiguration.serverJwt = args[i + 1];
                    i += 2;
                    break;
                case "--model":
                    processingConfiguration.model = args[i + 1];
                    i += 2;
                    break;
                case "--verbose":
                    processingConfiguration.verbose = args[i + 1].ToLower() == "true";
                    i += 2;
                    break;
                case "--camera-index":
                    processingConfiguration.cameraIndex = int.Parse(args[i + 1]);
                    i += 2;
                    break;
                // The -logfile option and its value are skipped.
                case "-logfile" or "-logFile":
                    i += 2;
                    break;
                default:
                    // Arguments with these prefixes are skipped as a single token with no value.
                    if (arg.StartsWith("-NS") || arg.StartsWith("-Apple") || arg.StartsWith("-_") ||
                        arg.StartsWith("-DVT"))
                    {
                        i++;
                        break;
                    }

                    // Any other argument stops the run; LoadAsync's failure is reported by Start.
                    throw new ArgumentException($"Unknown argument: '{arg}'.");
            }
        }

        // The existing-animation mode needs both --csv and --bvh; with either missing the mode is
        // Generate. Command-line runs therefore never select GenerateDebug.
        if (!string.IsNullOrWhiteSpace(processingConfiguration.animationMode.existingAnimationPaths.csvPath) &&
            !string.IsNullOrWhiteSpace(processingConfiguration.animationMode.existingAnimationPaths.bvhPath))
        {
            // use existing animations mode
            processingConfiguration.animationMode.type = RenderAppData.AnimationMode.Type.UseExisting;
        }
        else
        {
            // default  to generation mode
            processingConfiguration.animationMode.type = RenderAppData.AnimationMode.Type.Generate;
        }
    }

    /// <summary>
    /// Throws ArgumentException for the first invalid setting found. It also creates the output
    /// directory when that is missing.
    /// </summary>
    private static void ValidateSettings(in RenderAppData.ProcessingConfiguration processingConfiguration)
    {
        if (string.IsNullOrWhiteSpace(processingConfiguration.wavPath))
        {
            throw new ArgumentException("WAV Path is empty.");
        }

        if (string.IsNullOrWhiteSpace(processingConfiguration.outputPath))
        {
            throw new ArgumentException("Output path is empty.");
        }
        
        // Handle relative paths - if directory part is empty, use current working directory
        string dir = Path.GetDirectoryName(processingConfiguration.outputPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
            Debug.Log("Created output directory: " + dir);
        }

        if (processingConfiguration.width <= 0)
        {
            throw new ArgumentException("Width must be greater than zero.");
        }

        if (processingConfiguration.height <= 0)
        {
            throw new ArgumentException("Height must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(processingConfiguration.characterId))
        {
            throw new ArgumentException("Scene ID must not be empty.");
        }

        if (processingConfiguration.cameraIndex < 0)
        {
            throw new ArgumentException("Camera index must be non-negative.");
        }

        // Step counts and style checks apply only in Generate mode; UseExisting and GenerateDebug
        // skip them.
        if (processingConfiguration.animationMode.type == RenderAppData.AnimationMode.Type.Generate)
        {
            if (processingConfiguration.animationMode.generationRequest.stepsBody <= 0)
            {
                throw new ArgumentException("Steps Body must be greater than zero.");
            }

            if (processingConfiguration.animationMode.generationRequest.stepsFace <= 0)
            {
                throw new ArgumentException("Steps Face must be greater than zero.");
            }

            if (processingConfiguration.animationMode.generationRequest.animationStyle < 0)
            {
                throw new ArgumentException("Animation style must be non-negative.");
            }

            if (processingConfiguration.animationMode.generationRequest.faceAnimationStyle < 0)
            {
                throw new ArgumentException("Face animation style must be non-negative.");
            }
        }

        // The two blank tests differ exactly when only one of URL and JWT is supplied, which is
        // rejected; both set or both blank pass.
        bool hasIncompleteServerConfig =
            string.IsNullOrWhiteSpace(processingConfiguration.serverBaseUrl) !=
            string.IsNullOrWhiteSpace(processingConfiguration.serverJwt);
        if (hasIncompleteServerConfig)
        {
            throw new ArgumentException(
                "--server-base-url and --server-jwt must both be provided or both omitted.");
        }

        // A blank model passes; any non-blank value other than "3.0" is rejected.
        bool modelWasProvided = !string.IsNullOrWhiteSpace(processingConfiguration.model);
        if (modelWasProvided && processingConfiguration.model != "3.0")
        {
            throw new ArgumentException("Model must be '3.0' when provided.");
        }
    }
}
