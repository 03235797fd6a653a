using UnityEngine;

namespace Plugins.AnimeShader.Runtime
{
    /// <summary>
    /// Convertible component that eventually outputs <see cref="AnimePerCharacterRenderController"/>
    /// </summary>
    public abstract class AnimeControllerConvertibleBase : MonoBehaviour
    {
        /// <summary>
        /// Returned by ref so callers can assign the controller field directly.
        /// </summary>
        public abstract ref AnimePerCharacterRenderController AnimeRenderController { get; }
    }
}
