namespace Plugins.Graphics.Controllers
{
    public enum UpscalerType
    {
        None = 0,
        Fsr1 = 1,
        Sgsr1 = 2
    }
}
