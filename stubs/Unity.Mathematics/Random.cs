// Stand-in for Unity.Mathematics: xorshift random generator with the real package's state update.
namespace Unity.Mathematics
{
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            state = seed;
            NextState();
        }

        public float NextFloat(float min, float max)
        {
            return NextFloat() * (max - min) + min;
        }

        public int NextInt(int min, int max)
        {
            uint range = (uint)(max - min);
            return (int)(range * (ulong)NextState() >> 32) + min;
        }

        float NextFloat()
        {
            return System.BitConverter.UInt32BitsToSingle(0x3f800000 | (NextState() >> 9)) - 1f;
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }
    }
}
