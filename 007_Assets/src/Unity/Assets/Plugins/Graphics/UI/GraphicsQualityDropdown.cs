/*
 * Keeps a TextMeshPro dropdown in sync with the registered GraphicsQualityController. The Start
 * coroutine checks every frame. While no controller is registered, the dropdown shows one disabled
 * placeholder entry. Once a controller appears, the dropdown lists the preset names in index
 * order, selects the current preset, and forwards the user's choices to ApplyPreset.
 */
using System.Collections.Generic;
using Plugins.Graphics.Controllers;
using TMPro;
using UnityEngine;

namespace Plugins.Graphics.UI
{
    public sealed class GraphicsQualityDropdown : MonoBehaviour
    {
        public TMP_Dropdown presetDropdown;

        private GraphicsQualityController controller;

        private System.Collections.IEnumerator Start()
        {
            while (true)
            {
                // Unity's overloaded null check becomes true after the cached controller is
                // destroyed. That sends the loop back to waiting for, and then loading, a new
                // controller.
                if (controller != null)
                {
                    yield return null;
                    continue;
                }

                if (!GraphicsQualityController.TryGetInstance(out controller))
                {
                    presetDropdown.ClearOptions();
                    presetDropdown.AddOptions(new List<string> { "No Graphics Quality Controller" });
                    presetDropdown.interactable = false;

                    while (!GraphicsQualityController.TryGetInstance(out controller))
                    {
                        yield return null;
                    }
                }

                presetDropdown.ClearOptions();
                presetDropdown.AddOptions(GetPresetNames());
                // The value is set before the listener is attached, so the initial selection does
                // not call ApplyPreset.
                presetDropdown.value = controller.CurrentPresetIndex;
                presetDropdown.onValueChanged.AddListener(OnValueChanged);
                presetDropdown.interactable = true;
                
                yield return null;
            }
        }

        private void OnDestroy()
        {
            presetDropdown.onValueChanged.RemoveListener(OnValueChanged);
        }

        private void OnValueChanged(int presetIndex)
        {
            // Guards against selections made while no controller is cached, or after it has been
            // destroyed.
            if (controller == null)
            {
                return;
            }
            
            controller.ApplyPreset(presetIndex);
        }

        private List<string> GetPresetNames()
        {
            // Names are collected in array order, so a dropdown index equals a preset index.
            var result = new List<string>();
            foreach (var v in controller.Presets)
            {
                result.Add(v.name);
            }

            return result;
        }
    }
}
