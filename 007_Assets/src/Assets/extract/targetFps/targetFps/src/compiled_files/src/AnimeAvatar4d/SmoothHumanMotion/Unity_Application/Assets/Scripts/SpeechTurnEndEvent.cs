/// <summary>How a speech turn ended, if it ended.</summary>
public enum SpeechTurnEndEvent
{
    None,
    Completed,
    Interrupted
}
