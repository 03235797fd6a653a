// Stand-in for UnityEngine: WebCamTexture lists the machine's cameras: the one stand-in webcam (stubs/native/ScreenCapture.c).
namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public sealed class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices => new[] { new WebCamDevice { name = "Stand-in Webcam" } };
    }
}
