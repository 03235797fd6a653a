// Stand-in for UnityEngine.Rendering: shader keywords identified by name.
namespace UnityEngine.Rendering
{
    public readonly struct GlobalKeyword
    {
        public readonly string name;

        public GlobalKeyword(string name) { this.name = name; }

        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }

    public readonly struct LocalKeyword
    {
        public readonly string name;

        public LocalKeyword(Shader shader, string name) { this.name = name; }

        public override string ToString() => name;
    }
}
