namespace Plugins.AnimeShader.Runtime
{
    // the value is the self-shadow map size in pixels
    public enum CharacterSelfShadowResolution
    {
        Disabled = 0,
        _512 = 512,
        _1024 = 1024,
        _2048 = 2048,
        _4096 = 4096
    }
}
