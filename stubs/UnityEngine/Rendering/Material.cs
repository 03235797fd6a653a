// Stand-in for UnityEngine: materials and property blocks keep their properties by id and keywords in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal Dictionary<int, object> properties = new Dictionary<int, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords
        {
            get => new List<string>(keywords).ToArray();
            set => keywords = value == null ? new HashSet<string>() : new HashSet<string>(value);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            properties = new Dictionary<int, object>(mat.properties);
            keywords = new HashSet<string>(mat.keywords);
        }

        private T Get<T>(int id) => properties.TryGetValue(id, out object v) && v is T t ? t : default;

        public int FindPass(string passName) => -1; // stand-in shaders hold no passes
        public bool HasProperty(string name) => properties.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => properties.ContainsKey(nameID);
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetInt(string name, int value) => properties[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int nameID, int value) => properties[nameID] = (float)value;
        public void SetInteger(string name, int value) => properties[Shader.PropertyToID(name)] = value;
        public void SetInteger(int nameID, int value) => properties[nameID] = value;
        public int GetInteger(int nameID) => Get<int>(nameID);
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => properties.TryGetValue(nameID, out object v) ? (v is Vector4 w ? (Color)w : v is Color c ? c : default) : default;
        public void SetVector(string name, Vector4 value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => properties.TryGetValue(nameID, out object v) ? (v is Color c ? (Vector4)c : v is Vector4 w ? w : default) : default;
        public void SetVectorArray(int nameID, Vector4[] values) => properties[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, List<Vector4> values) => properties[nameID] = values.ToArray();
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public bool isEmpty => properties.Count == 0;
        public void Clear() => properties.Clear();

        private T Get<T>(int id) => properties.TryGetValue(id, out object v) && v is T t ? t : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            properties.Clear();
            foreach (KeyValuePair<int, object> p in other.properties)
            {
                properties[p.Key] = p.Value;
            }
        }

        public bool HasProperty(int nameID) => properties.ContainsKey(nameID);
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetInt(int nameID, int value) => properties[nameID] = (float)value;
        public void SetInteger(string name, int value) => properties[Shader.PropertyToID(name)] = value;
        public void SetInteger(int nameID, int value) => properties[nameID] = value;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public Color GetColor(int nameID) => properties.TryGetValue(nameID, out object v) ? (v is Vector4 w ? (Color)w : v is Color c ? c : default) : default;
        public void SetVector(string name, Vector4 value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public Vector4 GetVector(int nameID) => properties.TryGetValue(nameID, out object v) ? (v is Color c ? (Vector4)c : v is Vector4 w ? w : default) : default;
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
    }
}
