// Stand-in for UnityEngine: placeholder.
namespace UnityEngine { }
