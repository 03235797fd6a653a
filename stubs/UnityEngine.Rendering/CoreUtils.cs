// Stand-in for UnityEngine.Rendering: core render-pipeline helpers; blits draw nothing.
namespace UnityEngine.Rendering
{
    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
            {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Object.Destroy(obj);
            }
        }

        public static void SetKeyword(Material material, string keyword, bool state)
        {
            if (state) material.EnableKeyword(keyword);
            else material.DisableKeyword(keyword);
        }

        public static void SetKeyword(BaseCommandBuffer cmd, string keyword, bool state)
        {
            if (state) cmd.EnableShaderKeyword(keyword);
            else cmd.DisableShaderKeyword(keyword);
        }
    }

    public static class Blitter
    {
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction, Material material, int pass) { }
    }

    public static class ColorUtils
    {
        public static float Luminance(in Color color) => color.r * 0.2126729f + color.g * 0.7151522f + color.b * 0.072175f;
    }
}
