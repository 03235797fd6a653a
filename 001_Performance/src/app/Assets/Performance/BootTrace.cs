using UnityEngine;

/// <summary>
/// Records a phase marker during boot as a Sentry breadcrumb, so the last
/// breadcrumb attached to a crash event names the phase that was running.
/// </summary>
public static class BootTrace
{
    public static void Mark(string phase)
    {
        try
        {
            Sentry.Unity.SentrySdk.AddBreadcrumb(phase, "boot");
        }
        catch (System.Exception)
        {
            // The log line below still records the phase.
        }
        Debug.Log($"[Boot] {phase}");
    }
}
