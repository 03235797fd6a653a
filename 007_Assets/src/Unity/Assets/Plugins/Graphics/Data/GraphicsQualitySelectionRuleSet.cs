/*
 * An asset that maps the running device to a preset index in the referenced collection. It holds
 * rule lists for device model, device type and graphics device name, plus a fallback index used
 * when nothing matches. String rules compare case-insensitively with invariant culture.
 * GraphicsQualityController.SelectQualityPreset applies the lists in its own priority order.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Plugins.Graphics.Controllers
{
    [CreateAssetMenu(fileName = "GraphicsQualitySelectionRuleSet",
        menuName = "Configs/GraphicsQuality/SelectionRuleSet")]
    public sealed class GraphicsQualitySelectionRuleSet : ScriptableObject
    {
        public GraphicsQualityPresetCollection presets;
        /// <summary>
        /// May be negative to count from the end of the preset list. Start clamps any value still
        /// out of range.
        /// </summary>
        public int fallbackPreset;
        public QualityPair[] deviceModels = Array.Empty<QualityPair>();
        public DeviceTypeQualityPair[] deviceTypes = Array.Empty<DeviceTypeQualityPair>();
        public QualityPair[] graphicsDevices = Array.Empty<QualityPair>();

        public enum RuleType
        {
            Equals = 0,
            Contains = 1,
            Regex = 2
        }

        [Serializable]
        public struct DeviceTypeQualityPair
        {
            public DeviceType deviceType;
            public int preset;

            public readonly bool Matches(DeviceType actualDeviceType) => deviceType == actualDeviceType;
        }

        [Serializable]
        public struct QualityPair
        {
            public RuleType ruleType;
            public string name;
            public int preset;

            /// <summary>
            /// A blank rule name or a blank device string never matches. Empty inspector entries
            /// are therefore skipped instead of matching everything through Contains or an empty
            /// pattern.
            /// </summary>
            public readonly bool Matches(string nameToCheck)
            {
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(nameToCheck))
                {
                    return false;
                }

                // For example, Contains with name "x1" matches "Model X1 Pro", while Equals
                // requires the whole string. A Regex rule's pattern is parsed on each call, so an
                // invalid pattern throws when it is evaluated.
                return ruleType switch
                {
                    RuleType.Equals => nameToCheck.Equals(name, StringComparison.InvariantCultureIgnoreCase),
                    RuleType.Contains => nameToCheck.Contains(name, StringComparison.InvariantCultureIgnoreCase),
                    RuleType.Regex => Regex.IsMatch(nameToCheck, name,
                        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
        }
    }
}
