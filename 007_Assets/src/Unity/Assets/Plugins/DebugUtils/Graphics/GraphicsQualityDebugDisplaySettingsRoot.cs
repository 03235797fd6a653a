/*
 * Registers one graphics-quality data entry with the render pipeline debug display. The root
 * creates that entry when it is constructed and again on each Reset, and it reports settings as
 * active only when that entry does.
 */
using UnityEngine.Rendering;

namespace Plugins.DebugUtils.Graphics
{
    internal sealed class GraphicsQualityDebugDisplaySettingsRoot : DebugDisplaySettings<GraphicsQualityDebugDisplaySettingsRoot>
    {
        public GraphicsQualityDebugDisplaySettingsRoot()
        {
            Reset();
        }

        public override bool AreAnySettingsActive => Settings.AreAnySettingsActive;
        public GraphicsQualityDebugDisplaySettings Settings { get; private set; }

        public override void Reset()
        {
            base.Reset();
            // The entry is added again after base.Reset runs, so Settings always refers to the
            // data object that was added most recently.
            Settings = Add(new GraphicsQualityDebugDisplaySettings());
        }
    }
}
