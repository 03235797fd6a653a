/*
 * Hooks the graphics-quality debug settings into the render pipeline debug UI at runtime load. One
 * static registrar is reused across repeated initializations.
 */
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Rendering;

namespace Plugins.DebugUtils.Graphics
{
    internal static class GraphicsQualityDebugInstaller
    {
        [CanBeNull] [System.NonSerialized] private static DebugDisplaySettingsUI debugDisplaySettingsUI;

        [RuntimeInitializeOnLoadMethod]
        private static void Init()
        {
            debugDisplaySettingsUI ??= new DebugDisplaySettingsUI();

            // Unregister before registering, so each Init leaves only this registrar's latest
            // registration of the shared root instance.
            debugDisplaySettingsUI.UnregisterDebug();
            debugDisplaySettingsUI.RegisterDebug(DebugDisplaySettings<GraphicsQualityDebugDisplaySettingsRoot>.Instance
            );
        }
    }
}
