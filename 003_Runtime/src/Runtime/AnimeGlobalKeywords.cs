/*
 * Creates the global shader keyword _ANIME_SHADER once for shared use.
 */
using UnityEngine.Rendering;

namespace Plugins.AnimeShader.Runtime
{
    public static class AnimeGlobalKeywords
    {
        public static readonly GlobalKeyword _ANIME_SHADER = GlobalKeyword.Create("_ANIME_SHADER");
    }
}
