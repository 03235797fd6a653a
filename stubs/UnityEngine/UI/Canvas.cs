// Stand-in for UnityEngine (UI module): Canvas and CanvasGroup keeping their settings; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static Material s_DefaultCanvasMaterial;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public static Material GetDefaultCanvasMaterial()
        {
            if (s_DefaultCanvasMaterial == null)
            {
                s_DefaultCanvasMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            }
            return s_DefaultCanvasMaterial;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
