/*
 * Resolves an inference route from the serialized choice, using the editor or the player field.
 * Server yields a server route, and any other choice becomes an acceleration string. On arm64
 * Windows players, Auto or Dml is replaced by Cpu, with a warning logged once per instance.
 */
using System.Runtime.InteropServices;
using UnityEngine;

// Picks the inference execution provider for Windows editor and player builds.
// Windows-on-ARM players are coerced to CPU unless the server route is selected.
public class WindowsExecutionProviderRouter : InferenceExecutionProviderRouter
{
    public enum Provider
    {
        Auto,
        Cpu,
        Dml,
        Server,
    }

    [Tooltip("Route used when running inside the Unity editor.")]
    [SerializeField] Provider editorProvider;
    [Tooltip("Route used when running in a built player.")]
    [SerializeField] Provider playerProvider;

    /// <summary>
    /// Set after the first arm64 warning so that repeated Resolve calls log it only once.
    /// </summary>
    bool loggedArmCoerce;

    public override InferenceRoute Resolve()
    {
        var provider = Application.isEditor ? editorProvider : playerProvider;
        if (IsArm64Windows() && provider != Provider.Server && provider != Provider.Cpu)
        {
            if (!loggedArmCoerce)
            {
                Debug.LogWarning(
                    $"[WindowsExecutionProviderRouter] {provider} is not the shipped arm64 default — coercing to CPU.");
                loggedArmCoerce = true;
            }
            provider = Provider.Cpu;
        }

        if (provider == Provider.Server) return new InferenceRoute { runOnServer = true };
        return new InferenceRoute { acceleration = ProviderToString(provider) };
    }

    static bool IsArm64Windows()
    {
        // Both conditions must hold, so the editor running on arm64 keeps its chosen provider.
        return RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64
            && Application.platform == RuntimePlatform.WindowsPlayer;
    }

    static string ProviderToString(Provider provider)
    {
        // Unmatched values fall back to "auto"; Server never reaches this method because Resolve
        // returns before calling it.
        return provider switch
        {
            Provider.Auto => "auto",
            Provider.Cpu => "cpu",
            Provider.Dml => "dml",
            _ => "auto",
        };
    }
}
