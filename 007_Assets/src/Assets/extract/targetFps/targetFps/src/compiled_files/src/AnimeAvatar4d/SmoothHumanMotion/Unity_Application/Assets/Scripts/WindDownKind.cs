/// <summary>Why the character winds down to idle: the speech played out, or it was interrupted (remaining audio dropped).</summary>
public enum WindDownKind
{
    PostSpeech,
    Interrupt
}
