/*
 * A runtime debug menu spawned from the graphics debug panel. On Awake it gives its own canvas and
 * each spawned sub-canvas the main camera when they have none. It then registers as the static
 * instance and survives scene loads. The panel's Create and Destroy buttons query TryGetInstance.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace Plugins.DebugUtils.Graphics
{
    internal sealed class QualitySettingsDebugMenu : MonoBehaviour
    {
        [CanBeNull] private static QualitySettingsDebugMenu instance;
        public Canvas canvas;
        public Canvas[] subCanvasPrefabs;

        private void Awake()
        {
            // Canvas setup runs before DontDestroyOnLoad moves the object into the persistent
            // scene. After that move, the same-scene check against the main camera would fail.
            TryInitCanvas(ref canvas);
            foreach (var c in subCanvasPrefabs)
            {
                // Sub-canvases are created as children, so they share this object's scene and are
                // destroyed with it.
                var createdInstance = Instantiate(c, transform);
                TryInitCanvas(ref createdInstance);
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }

        /// <summary>
        /// In the editor, falls back to a Canvas on the same object and wires its camera whenever
        /// the component is edited.
        /// </summary>
        private void OnValidate()
        {
            if (canvas == null)
            {
                canvas = GetComponent<Canvas>();
            }

            TryInitCanvas(ref canvas);
        }

        public static bool TryGetInstance(out QualitySettingsDebugMenu debugMenu)
        {
            debugMenu = instance;
            return debugMenu != null;
        }

        /// <summary>
        /// Assigns a camera only when the canvas has none and the main camera is in the same scene
        /// as the canvas. An existing assignment is never replaced.
        /// </summary>
        private static void TryInitCanvas(ref Canvas canvas)
        {
            if (canvas == null)
            {
                return;
            }

            if (canvas.worldCamera != null)
            {
                return;
            }

            var mainCamera = Camera.main;
            if (mainCamera == null)
            {
                return;
            }

            if (mainCamera.gameObject.scene != canvas.gameObject.scene)
            {
                return;
            }

            canvas.worldCamera = mainCamera;
        }
    }
}
