/*
 * Holds a per-object rim-light intensity and light mask for anime shading, and keeps each enabled
 * instance in the static AllModifiers list, removing it on disable or destroy. The mask fills
 * itself from child lights whenever it is empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Plugins.AnimeShader.Runtime
{
    [ExecuteAlways]
    public class AnimeLightSourceModifier : MonoBehaviour
    {
        [Header("Contribution To Additive / Rim Light")]
        [Tooltip("Scales this light's contribution in the additive rim loop. 0 = no rim, 2 = double intensity. Default: 1")]
        [Min(0f)]
        public float rimLightIntensity = 1f;

        [Header("Light Mask")]
        [Tooltip("When enabled, only the lights listed below are affected. When disabled, all visible lights are affected.")]
        public bool            enableTargetLightMask = true;
        public List<Light>     targetLightsMask      = new(); // List of lights used when enabled.

        internal static List<AnimeLightSourceModifier> AllModifiers = new();

        void OnEnable()
        {
            // During play, only objects that Application.IsPlaying reports as part of the running
            // game register; in edit mode every enabled instance does.
            if (!Application.isPlaying || Application.IsPlaying(gameObject))
                AllModifiers.Add(this);
        }

        void OnDisable()  => AllModifiers.Remove(this);
        void OnDestroy()  => AllModifiers.Remove(this);

        // ---- Auto-populate list from child lights ----
        void LateUpdate()
        {
            AutoRefillLightMaskList();
        }

        void OnValidate()
        {
            AutoRefillLightMaskList();
        }
        private void AutoRefillLightMaskList()
        {
            // Any non-empty mask, even a hand-picked one, is left untouched.
            if (targetLightsMask.Count > 0)
                return;

            foreach (var childLight in GetComponentsInChildren<Light>())
            {
                if (childLight && !targetLightsMask.Contains(childLight))
                    targetLightsMask.Add(childLight);
            }
        }
    }
}
