namespace Plugins.Graphics.Controllers
{
    // render scale 1.0 / 1.2 / 1.5 / 1.7 / 2.0 / 3.0
    public enum UpscalerQuality
    {
        NativeAA = 0,
        UltraQuality = 1,
        Quality = 2,
        Balanced = 3,
        Performance = 4,
        UltraPerformance = 5
    }
}
