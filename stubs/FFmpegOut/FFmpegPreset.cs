// Stand-in for FFmpegOut (the project's fork): the encoder presets RenderAppLoop picks.
namespace FFmpegOut
{
    public enum FFmpegPreset
    {
        None,
        H264_MacOS
    }
}
