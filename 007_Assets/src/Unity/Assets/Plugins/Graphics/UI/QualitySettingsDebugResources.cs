/*
 * A render pipeline resource entry that points to the quality settings debug menu prefab. The
 * debug panel looks it up through GraphicsSettings.TryGetRenderPipelineSettings. ResourcePath
 * names where the prefab is loaded from.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Categorization;
using UnityEngine.Rendering;

namespace Plugins.DebugUtils.Graphics
{
    [Serializable]
    [CategoryInfo(Name = "Quality Settings")]
#pragma warning disable CS0618 // Type or member is obsolete
    [SupportedOnRenderPipeline]
#pragma warning restore CS0618 // Type or member is obsolete
    internal class QualitySettingsDebugResources : IRenderPipelineResources
    {
        [SerializeField]
        [ResourcePath("Prefabs/[QualitySettingsDebugMenu].prefab")]
        [CanBeNull]
        private QualitySettingsDebugMenu debugMenuPrefab;

        [CanBeNull] public QualitySettingsDebugMenu DebugMenuPrefab
        {
            get => debugMenuPrefab;
            // Assigns the value and notifies the render pipeline settings system that it changed.
            set => this.SetValueAndNotify(ref debugMenuPrefab, value);
        }

        public int version => 0;

        /// <summary>
        /// The entry is not kept in player builds, so the panel can only spawn the menu where the
        /// resource is available.
        /// </summary>
        public bool isAvailableInPlayerBuild => false;
    }
}
