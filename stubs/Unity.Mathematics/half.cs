// Stand-in for Unity.Mathematics: 16-bit float stored as its IEEE bits.
namespace Unity.Mathematics
{
    public struct half
    {
        public ushort value;

        public static readonly half zero;

        public half(float v)
        {
            value = System.BitConverter.HalfToUInt16Bits((System.Half)v);
        }

        public static explicit operator half(float v) => new half(v);
        public static implicit operator float(half d) => (float)System.BitConverter.UInt16BitsToHalf(d.value);
    }
}
