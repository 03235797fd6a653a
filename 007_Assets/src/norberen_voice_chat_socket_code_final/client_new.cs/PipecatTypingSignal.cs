using System;

/// <summary>
/// Emits the proprietary voice typing events:
/// { type: "typing.start" | "typing.stop" }.
/// </summary>
public sealed class PipecatTypingSignal
{
    private readonly Func<string, bool> trySendEvent;
    private bool isTyping;

    public PipecatTypingSignal(Func<string, bool> trySendEvent)
    {
        this.trySendEvent = trySendEvent ?? throw new ArgumentNullException(nameof(trySendEvent));
    }

    /// <summary>
    /// Applies the latest desired state; an unchanged state sends nothing.
    /// </summary>
    public void Set(bool typing)
    {
        if (isTyping == typing) return;

        if (!trySendEvent(typing ? "typing.start" : "typing.stop"))
        {
            // A typing start is retried on the next call.
            // A stop is a state change even if no socket exists right now.
            if (!typing) isTyping = false;
            return;
        }

        isTyping = typing;
    }

    /// <summary>Clears state after a disconnect. No event is sent without a socket.</summary>
    public void Reset() => isTyping = false;
}
