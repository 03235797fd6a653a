// TEMPORARY shim, removed at merge
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;
        public string name { get; set; }
        public static T Instantiate<T>(T original) where T : Object { return original; }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return original; }
        public static void Destroy(Object obj) { if (obj != null) obj.m_Destroyed = true; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_Destroyed;
            bool bn = ReferenceEquals(b, null) || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            UnityEngine.SceneManagement.SceneManager.OnGameObjectCreated(this);
        }
        public Transform transform { get; }
        public UnityEngine.SceneManagement.Scene scene => UnityEngine.SceneManagement.SceneManager.SceneOf(this);
        public T GetComponent<T>() { return default; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; }
        public Transform transform { get; }
        public T GetComponent<T>() { return default; }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        public Transform root { get { Transform t = this; while (t.parent != null) t = t.parent; return t; } }
        public bool IsChildOf(Transform parent) { return false; }
        public Vector3 InverseTransformDirection(Vector3 direction) { return direction; }
    }

    public class Behaviour : Component { public bool enabled { get; set; } }
    public class MonoBehaviour : Behaviour { }
    public class Renderer : Component { }
    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public bool LoadImage(byte[] data, bool markNonReadable) { return true; }
    }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, WAV = 20 }
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return new AudioClip { name = name, samples = lengthSamples }; }
        public bool SetData(float[] data, int offsetSamples) { return true; }
    }
    public struct Vector3
    {
        public float x, y, z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = (float)Math.Sqrt(sqrMagnitude); return new Vector3 { x = x / m, y = y / m, z = z / m }; } }
    }
    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public static float Asin(float f) { return (float)Math.Asin(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Clamp(float value, float min, float max) { return Math.Clamp(value, min, max); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine(message); }
    }

    public class CustomYieldInstruction
    {
        public virtual bool keepWaiting { get; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.StandIn
{
    public static class Player { public static event Action AfterUpdate; }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public struct NativeArray<T> where T : struct
    {
        public NativeArray(T[] array, Allocator allocator) { }
        public int Length => 0;
        public T[] ToArray() { return new T[0]; }
    }
}
