/*
 * Builds the "Graphics Quality" tab of the render pipeline debug window. Visibility, values and
 * actions are all callbacks that query the static instances of GraphicsQualityController and
 * QualitySettingsDebugMenu each time they run. The panel therefore follows controllers and menus
 * as they appear and disappear without keeping references to them. It holds a warning shown until
 * a controller registers, buttons that spawn or remove the quality settings debug menu prefab, and
 * a preset view that reads the controller's current preset and applies a new one.
 */
using Plugins.Graphics.Controllers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Plugins.DebugUtils.Graphics
{
    /// <summary>
    /// The data object handed to the debug display root. It keeps no state and never reports active
    /// settings; its only job is to produce the panel.
    /// </summary>
    internal sealed class GraphicsQualityDebugDisplaySettings : IDebugDisplaySettingsData
    {
        public bool AreAnySettingsActive => false;

        public IDebugDisplaySettingsPanelDisposable CreatePanel()
        {
            return new SettingsPanel(this);
        }

        /// <summary>
        /// DisplayInfo supplies the tab's title and its sort order among the debug panels.
        /// </summary>
        [DisplayInfo(name = "Graphics Quality", order = 10)]
        private class SettingsPanel : DebugDisplaySettingsPanel<GraphicsQualityDebugDisplaySettings>
        {
            public SettingsPanel(GraphicsQualityDebugDisplaySettings data)
                : base(data)
            {
                var message = new DebugUI.MessageBox
                {
                    displayName =
                        "Preset selection is only available in Play Mode. GraphicsQualityController is required on the scene."
                };
                // The warning disappears once a controller is registered, which only happens at
                // the end of the controller's Start.
                message.isHiddenCallback = () => GraphicsQualityController.TryGetInstance(out _);
                message.style = DebugUI.MessageBox.Style.Warning;
                AddWidget(message);

                var debugMenu = new DebugUI.Container
                {
                    displayName = "Debug Menu",
                    isHiddenCallback = () => !GraphicsQualityController.TryGetInstance(out _) &&
                                             GraphicsSettings.TryGetRenderPipelineSettings<
                                                 QualitySettingsDebugResources>(out _),
                    children =
                    {
                        new DebugUI.Button
                        {
                            // Create is hidden while a menu instance exists, so this panel spawns
                            // at most one menu at a time. The action does nothing when no
                            // controller is registered.
                            displayName = "Create",
                            isHiddenCallback = () => QualitySettingsDebugMenu.TryGetInstance(out _),
                            action = () =>
                            {
                                if (!GraphicsQualityController.TryGetInstance(out _))
                                {
                                    return;
                                }

                                // The prefab comes from the QualitySettingsDebugResources entry
                                // registered with the active render pipeline. If no such entry is
                                // found, nothing is spawned.
                                if (GraphicsSettings
                                    .TryGetRenderPipelineSettings<QualitySettingsDebugResources>(out var resources))
                                {
                                    Object.Instantiate(resources.DebugMenuPrefab);
                                }
                            }
                        },
                        new DebugUI.Button
                        {
                            displayName = "Destroy",
                            isHiddenCallback = () => !QualitySettingsDebugMenu.TryGetInstance(out _),
                            action = () =>
                            {
                                // Destroy mirrors Create. It is only offered while a menu exists
                                // and is ignored when no controller is registered.
                                if (!GraphicsQualityController.TryGetInstance(out _))
                                {
                                    return;
                                }

                                if (QualitySettingsDebugMenu.TryGetInstance(out var instance))
                                {
                                    // Destroying the component runs its OnDestroy, which clears
                                    // the static instance, so the Create button shows again.
                                    CoreUtils.Destroy(instance);
                                }
                            }
                        }
                    }
                };
                AddWidget(debugMenu);

                // The group is visible only with a registered controller. The getters still guard
                // on their own, because the controller can go away between the visibility check
                // and a read.
                var presetContainer = new DebugUI.Container
                {
                    displayName = "Preset",
                    isHiddenCallback = () => !GraphicsQualityController.TryGetInstance(out _),
                    children =
                    {
                        new DebugUI.Value
                        {
                            // Shows the name of the preset at CurrentPresetIndex, or "Unknown"
                            // when there is no controller.
                            displayName = "Name",
                            getter = () => GraphicsQualityController.TryGetInstance(out var controller)
                                ? controller.GetCurrentPreset().name
                                : "Unknown"
                        },
                        new DebugUI.IntField
                        {
                            displayName = "ID",
                            getter = () => GraphicsQualityController.TryGetInstance(out var controller)
                                ? controller.CurrentPresetIndex
                                : -1,
                            setter = v =>
                            {
                                // Editing the ID applies that preset immediately. The field is
                                // bounded to 0..PresetCount-1, so 4 presets allow 0 to 3. Without
                                // a controller the bounds open to the full int range and the
                                // setter does nothing.
                                if (GraphicsQualityController.TryGetInstance(out var controller))
                                {
                                    controller.ApplyPreset(v);
                                }
                            },
                            min = () => GraphicsQualityController.TryGetInstance(out _) ? 0 : int.MinValue,
                            max = () => GraphicsQualityController.TryGetInstance(out var controller)
                                ? controller.PresetCount - 1
                                : int.MaxValue
                        }
                    }
                };
                AddWidget(presetContainer);
            }
        }
    }
}
