using System;

/// <summary>
/// Switches for integration-test runs. All off unless a test sets them or the run
/// passes the matching --it-* argument.
/// </summary>
public static class IntegrationTestHooks
{
    public static bool ForceLocalAnimationInference = Flag("--it-force-local-inference");
    public static bool SkipPipecatAutoConnect = Flag("--it-skip-pipecat-autoconnect");
    public static bool SkipNAudioPlayerSwap = Flag("--it-skip-naudio-swap");
    public static bool SuppressPttKeyListening = Flag("--it-suppress-ptt-keys");

    static bool Flag(string name) => Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0;
}
