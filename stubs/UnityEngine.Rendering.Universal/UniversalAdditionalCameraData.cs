// Stand-in for UnityEngine.Rendering.Universal: per-camera URP settings kept in memory.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        private int m_RendererIndex = -1;

        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }

        public ScriptableRenderer scriptableRenderer => UniversalRenderPipeline.asset == null ? null : UniversalRenderPipeline.asset.GetRenderer(m_RendererIndex);

        public void SetRenderer(int index) => m_RendererIndex = index;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data))
            {
                data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            }
            return data;
        }
    }
}
