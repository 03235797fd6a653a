// Stand-in for UnityEngine: shaders by name, stable property ids, global properties and keywords kept in memory.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        internal static readonly HashSet<string> globalKeywords = new HashSet<string>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }

        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                shaders[name] = shader;
            }
            return shader;
        }

        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(PropertyToID(name), out object value) && value is float f ? f : 0f;
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
        public static void EnableKeyword(in GlobalKeyword keyword) => globalKeywords.Add(keyword.name);
        public static void DisableKeyword(in GlobalKeyword keyword) => globalKeywords.Remove(keyword.name);
        public static void SetKeyword(in GlobalKeyword keyword, bool value)
        {
            if (value) globalKeywords.Add(keyword.name);
            else globalKeywords.Remove(keyword.name);
        }
        public static bool IsKeywordEnabled(in GlobalKeyword keyword) => globalKeywords.Contains(keyword.name);
    }

    public sealed class ShaderVariantCollection : Object
    {
        public int variantCount { get; private set; }
        public int warmedUpVariantCount { get; private set; }

        public bool WarmUpProgressively(int variantCount)
        {
            warmedUpVariantCount = System.Math.Min(this.variantCount, warmedUpVariantCount + variantCount);
            return warmedUpVariantCount == this.variantCount;
        }
    }
}
