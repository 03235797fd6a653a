/// <summary>What the user asked the microphone to do next (push-to-talk).</summary>
public enum MicRequest
{
    Start,
    Stop
}
