using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Plugins.AnimeShader.Runtime
{
    public class AnimePrepassData : ContextItem
    {
        // character-area mask, bound as _AnimePrepassRT
        public TextureHandle colorRT;

        public override void Reset()
        {
            colorRT = default;
        }
    }
}
