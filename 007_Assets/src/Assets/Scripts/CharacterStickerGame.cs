using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// Facade for the character's StickerGame subsystem. Owns the transient state for the
/// riff-on-command sequence (incoming pendingCommands queue, activeCommand in flight,
/// sticker update at stickerUpdateTime) and a reference to <see cref="Sticker"/> for the
/// visual-state delegation (Appear / Disappear / LoadState / CaptureState / TickAnimation).
/// 
/// Methods take <see cref="CharacterStickerGameData"/> instead of <c>CharacterData</c>
/// so the data shape is testable without a real <c>CharacterData</c> graph.
/// </summary>
public class CharacterStickerGame : MonoBehaviour
{
    public enum Mode {
        Default,
        Review
    }

    public CharacterData characterData;
    /// <summary>
    /// Wrapped by AIAnimationData.Create each time a command starts.
    /// </summary>
    public BakedAnimation animation;
    public Sticker sticker;
    
    /// <summary>Animation duration the scheduler waits before taking the next command.</summary>
    [Min(0)] public float animationTime = 4;

    /// <summary>Time into the command's animation at which the sticker text swaps (appears with the new content or disappears).</summary>
    [Min(0)] public float stickerUpdateTime = 2;

    /// <summary>Pending sticker commands. FIFO, drained only when no <see cref="activeCommand"/> is in flight.</summary>
    private readonly Queue<PendingCommand> pendingCommands = new();
    /// <summary>Command currently in flight, or null when no command is running (idle / queue empty).</summary>
    private ActiveCommand? activeCommand;
    
    /// <summary>
    /// Live sticker state saved on entering Review and restored on leaving it, because review
    /// playback overwrites the sticker through LoadState.
    /// </summary>
    private Sticker.State? lastStickerState;
    private Mode mode;
    
    /// <summary>True when there is no in-flight command and no pending command.</summary>
    public bool QueueIsEmpty => pendingCommands.Count == 0 && !activeCommand.HasValue;

    private readonly CharacterStickerGameData data = new();

    /// <summary>
    /// Init also records the first timestamp at frame 0, which gives review an anchor before any
    /// command has run.
    /// </summary>
    void Start() {
        Init(data);
    }

    void Update() {
        // Incremented before Tick, so the timestamps added during this tick carry the new frame
        // number.
        data.currentFrame++;
        Tick(data, default);
    }

    public void Init(CharacterStickerGameData data) {
        StartMode(data, Mode.Default);
        
        data.AddTimestamp(sticker.CaptureState());
    }

    /// <summary>
    /// The helpers branch on the field after it is assigned. Re-entering Review recaptures the
    /// state, and re-entering Default with nothing saved leaves the sticker unchanged.
    /// </summary>
    public void StartMode(CharacterStickerGameData data, Mode newMode) {
        mode = newMode;

        switch (mode) {
            case Mode.Default:
                OnEnteredDefault();
                break;
            case Mode.Review:
                OnEnteredReview(data);
                break;
        }
        
        void OnEnteredReview(CharacterStickerGameData d) {
            var state = sticker.CaptureState();
            lastStickerState = state;
            
            d.AddTimestamp(state);
        }
        
        void OnEnteredDefault() {
            if (lastStickerState.HasValue) {
                sticker.LoadState(lastStickerState.Value);
                lastStickerState = null;
            }
        }
    }

    /// <summary>
    /// Per-frame tick. In <see cref="Mode.Default"/> it advances the queue scheduler
    /// (<see cref="activeCommand"/>, sticker text swap) and the sticker's animation.
    /// In <see cref="Mode.Review"/> it interpolates between the recorded sticker states.
    /// 
    /// <paramref name="reviewContext"/> is required in <see cref="Mode.Review"/>: review
    /// frames are sparse, so the caller passes the review-buffer frame number explicitly.
    /// In <see cref="Mode.Default"/> the caller passes <see langword="default"/> — the
    /// parameter is unused.
    /// </summary>
    public void Tick(CharacterStickerGameData data, ReviewContext reviewContext) {
        switch (mode) {
            case Mode.Default:
                TickDefault(data);
                break;
            case Mode.Review:
                TickReview(data, reviewContext);
                break;
        }
    }
    
    void TickDefault(CharacterStickerGameData stickerGameData) {
        var dt = Time.deltaTime;
        
        // The finish check runs before the dequeue. A command that ends this frame frees the slot,
        // and the next one starts in the same frame with time 0.
        UpdateActiveCommand(stickerGameData, dt);
        TryTakeNextCommand();
        
        sticker.TickAnimation(stickerGameData, dt);
        
        RemoveOldTimestamps(stickerGameData);
        
        void RemoveOldTimestamps(CharacterStickerGameData data) {
            // Removes old history while keeping the newest timestamp before the window as the left
            // anchor for interpolation. Example: frames 10, 50, 120 with maxBufferedFrame 100
            // drops only frame 10, because 50 is still needed to interpolate up to 120.
            var maxBufferedFrame = data.currentFrame - CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY;
            
            var timestamps = data.stateTimestamps;
            var numDropFrames = 0;
            // Starts at 1 because entry i-1 is dropped only when its successor is also old, so at
            // least one timestamp always remains.
            for (var i = 1; i < timestamps.Count; i++) {
                if (timestamps[i].frame >= maxBufferedFrame) {
                    break;
                } 
                
                numDropFrames++;
            }
            if (numDropFrames > 0) {
                timestamps.RemoveRange(0, numDropFrames);
            }
        }
    }

    void TickReview(CharacterStickerGameData data, ReviewContext reviewContext) {
        // With no review frames, or with no recorded states, the sticker is left as it is.
        if (reviewContext.frameCount == 0) {
            return;
        }
        if (data.stateTimestamps.Count == 0) {
            return;
        }
        
        var timestamps = data.stateTimestamps;
        
        // Defaults to the last entry. Past the final timestamp, InverseLerp clamps to 1 and the
        // last state is shown.
        var right = timestamps.Count - 1;
        if (timestamps.Count >= 2) {
            for (var i = 0; i < timestamps.Count; i++) {
                if (timestamps[i].frame >= reviewContext.frameIndex) {
                    right = i;
                    break;
                }
            }
        }

        var rightTimestamp = timestamps[right];
        
        Sticker.State animationState;
        // A frameIndex at or before the first timestamp, or a single timestamp, shows that state
        // without blending.
        if (right == 0) {
            animationState = rightTimestamp.stickerState;
        } else {
            var left = right - 1;
            
            var leftTimestamp = timestamps[left];
            // Timestamps can share a frame when several are added in one tick. Equal frames pick
            // the left state, which also avoids a zero-width InverseLerp. Example: left 10, right
            // 20, frameIndex 15 gives t = 0.5.
            var transitionT = leftTimestamp.frame == rightTimestamp.frame 
                ? 0 : 
                Mathf.InverseLerp(leftTimestamp.frame, rightTimestamp.frame, reviewContext.frameIndex);
            
            animationState = Sticker.State.Interpolate(
                    leftTimestamp.stickerState,
                    rightTimestamp.stickerState,
                    transitionT
                );
        }
        
        sticker.LoadState(animationState);
    }
    

    /// <summary>
    /// Queue a sticker command for serial playback: animation A → sticker update at
    /// <see cref="stickerUpdateTime"/> → animation B → ...
    /// 
    /// <paramref name="text"/> == <c>null</c> or empty / pure-whitespace ⇒ disappear at the update time.
    /// </summary>
    public void ScheduleStickerUpdate([CanBeNull] string text) {
        // Each call is queued with no merging, so N calls play N full animations one after
        // another.
        pendingCommands.Enqueue(new PendingCommand(text));
    }

    void UpdateActiveCommand(CharacterStickerGameData data, float deltaTime) {
        if (activeCommand.HasValue) {
            // ActiveCommand is a struct, so this is a copy. The assignments below write it back,
            // and without them the elapsed time would be lost.
            var command = activeCommand.Value;
            command.time += deltaTime;
            
            // The text is applied at most once per command. If stickerUpdateTime is greater than
            // animationTime, the command ends before its text is applied.
            if (!command.updatedText && command.time >= stickerUpdateTime) {
                command.updatedText = true;
                if (string.IsNullOrWhiteSpace(command.text)) {
                    sticker.Disappear(data);
                }
                else {
                    sticker.Appear(data, command.text);
                }
            }
            
            // When a single large deltaTime crosses both thresholds, the text swap runs first and
            // the command ends in the same tick.
            if (command.time >= animationTime) {
                activeCommand = null;
            }
            else {
                activeCommand = command;
            }
        }
    }

    void TryTakeNextCommand() {
        // A new command starts only when the slot is idle, which keeps playback strictly serial.
        if (!activeCommand.HasValue && pendingCommands.TryDequeue(out var nextCommand)) {
            activeCommand = new ActiveCommand(nextCommand.text);
            AICharacterController.InterruptAndPlay(
                characterData, 
                AIAnimationData.Create(animation), 
                CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION); 
        }
    }

    private struct PendingCommand {
        [CanBeNull] public readonly string text;
        
        public PendingCommand([CanBeNull] string text) {
            this.text = text;
        }
    }

    private struct ActiveCommand {
        public float time;
        [CanBeNull] public readonly string text;
        public bool updatedText;

        public ActiveCommand(string text) {
            this.text = text;
            time = 0;
            updatedText = false;
        }
    }

    /// <summary>
    /// Sparse review-buffer frame number for the review visual timeline. Kept apart from
    /// <see cref="CharacterStickerGameData.currentFrame"/>, which only advances during
    /// default playback.
    /// </summary>
    public struct ReviewContext {
        public int frameIndex;
        public int frameCount;
    }
}
