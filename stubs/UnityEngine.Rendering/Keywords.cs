// Stand-in for UnityEngine.Rendering: global shader keywords identified by name.
namespace UnityEngine.Rendering
{
    public readonly struct GlobalKeyword
    {
        public readonly string name;

        public GlobalKeyword(string name) { this.name = name; }

        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }
}
