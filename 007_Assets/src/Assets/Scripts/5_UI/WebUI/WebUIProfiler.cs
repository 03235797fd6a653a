using System.Collections.Generic;
using UnityEngine;

namespace UI.WebUI
{
    /// <summary>
    /// Open latency of the web surfaces: Trigger when a user action starts opening a
    /// surface, Mark at each phase ("reused-shown", "controller-ready", "renderer-ready",
    /// "revealed"); each phase is logged with the time since the trigger.
    /// </summary>
    public static class WebUIProfiler
    {
        static readonly Dictionary<string, float> triggeredAt = new Dictionary<string, float>();

        public static void Trigger(string surface)
        {
            triggeredAt[surface] = Time.realtimeSinceStartup;
        }

        public static void Mark(string surface, string phase)
        {
            // Phases without a user action (prewarm, replays) are not timed.
            if (!triggeredAt.TryGetValue(surface, out var start)) return;
            Debug.Log($"[WebUIProfiler] {surface} {phase} +{(Time.realtimeSinceStartup - start) * 1000f:F0}ms");
            if (phase == "revealed" || phase == "reused-shown") triggeredAt.Remove(surface);
        }
    }
}
