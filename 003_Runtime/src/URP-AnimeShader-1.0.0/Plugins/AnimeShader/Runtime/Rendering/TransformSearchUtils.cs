using System;
using UnityEngine;

namespace Plugins.AnimeShader.Runtime
{
    public static class TransformSearchUtils
    {
        // depth-first search below start for the first transform whose name contains keyword and none of excludeSubstrings (ignoring case)
        public static Transform DepthSearch(Transform start, string keyword, string[] excludeSubstrings)
        {
            foreach (Transform child in start)
            {
                if (IsMatch(child.name, keyword, excludeSubstrings))
                {
                    return child;
                }

                var found = DepthSearch(child, keyword, excludeSubstrings);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }

        private static bool IsMatch(string name, string keyword, string[] excludeSubstrings)
        {
            if (!name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (var exclude in excludeSubstrings)
            {
                if (name.Contains(exclude, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
