// Stand-in for UnityEngine: a text or binary asset holding its bytes.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        public TextAsset(ReadOnlySpan<byte> bytes)
        {
            m_Bytes = bytes.ToArray();
        }

        public string text => new UTF8Encoding(false).GetString(m_Bytes).TrimStart('\uFEFF');
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public long dataSize => m_Bytes.Length;

        public NativeArray<T> GetData<T>() where T : struct
        {
            T[] values = MemoryMarshal.Cast<byte, T>(m_Bytes).ToArray();
            return new NativeArray<T>(values, Allocator.None);
        }
    }
}
