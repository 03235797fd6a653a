/*
 * Reads a mono WAV file into float samples in the range of roughly -1 to 1, along with its sample
 * rate. Read checks the RIFF/WAVE header and then walks the chunks in order. The "fmt " chunk sets
 * the format, bit depth and rate, "data" is converted by ConvertToFloat, and any other chunk is
 * skipped. The fmt chunk has to come before data, because the conversion uses whatever bits and
 * format have been read so far.
 */
using System;
using System.IO;

public static class WavFileReader
{
    public static (float[] seconds, int sampleRate) Read(string filePath)
    {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            // RIFF header
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                throw new Exception("Not a RIFF file");

            reader.ReadInt32(); // file length

            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                throw new Exception("Not a WAV file");

            int sampleRate = 0;
            short bits = 0;
            short format = 0; // 1 = PCM, 3 = float
            float[] data = null;

            // Each chunk is a 4-byte ASCII id and a 4-byte little-endian size, followed by its
            // payload.
            while (fs.Position < fs.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                int chunkSize = reader.ReadInt32();

                if (chunkId == "fmt ")
                {
                    format = reader.ReadInt16();
                    short channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32(); // byte rate
                    reader.ReadInt16(); // block align
                    bits = reader.ReadInt16();

                    if (channels != 1)
                        throw new Exception($"Expected mono audio, but found {channels} channels.");

                    // skip extra fmt bytes
                    if (chunkSize > 16)
                        reader.BaseStream.Seek(chunkSize - 16, SeekOrigin.Current);
                }
                else if (chunkId == "data")
                {
                    byte[] bytes = reader.ReadBytes(chunkSize);
                    data = ConvertToFloat(bytes, bits, format);
                }
                else
                {
                    // An odd-sized chunk carries one pad byte, so a size of 5 skips 6 bytes. The
                    // fmt and data branches add no padding.
                    long skip = chunkSize + (chunkSize % 2); // WAV chunks are word-aligned
                    reader.BaseStream.Seek(skip, SeekOrigin.Current);
                }
            }

            if (data == null)
                throw new Exception("No data chunk found.");

            return (data, sampleRate);
        }
    }

    private static float[] ConvertToFloat(byte[] bytes, short bits, short format)
    {
        // Integer division drops trailing bytes that do not make a whole sample: 10 bytes at 24
        // bits (3 bytes per sample) give 3 samples.
        int bytesPerSample = bits / 8;
        int sampleCount = bytes.Length / bytesPerSample;
        var floats = new float[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            int offset = i * bytesPerSample;

            if (format == 3) // IEEE float
            {
                floats[i] = BitConverter.ToSingle(bytes, offset);
                continue;
            }

            if (format != 1) // other formats leave the sample silent
                continue;

            // PCM
            switch (bits)
            {
                case 8:
                    // 8-bit PCM is unsigned and centred on 128, so 0 maps to -1 and 255 maps to
                    // about 0.992.
                    floats[i] = (bytes[offset] - 128) / 128f;
                    break;
                case 16:
                    // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
                    floats[i] = BitConverter.ToInt16(bytes, offset) / 32768f;
                    break;
                case 24:
                    floats[i] = ParseInt24(bytes, offset) / 8388608f;
                    break;
                case 32:
                    floats[i] = BitConverter.ToInt32(bytes, offset) / 2147483648f;
                    break;
                default:
                    throw new Exception($"{bits}-bit PCM is not supported.");
            }
        }

        return floats;
    }

    private static int ParseInt24(byte[] bytes, int offset)
    {
        // The three bytes are little-endian, low byte first.
        int sample = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16);
        // Bit 23 is the sign bit, so the bytes FF FF FF become -1 after the upper byte is filled
        // in.
        if ((sample & 0x800000) != 0) // sign extend
            sample |= unchecked((int)0xFF000000);
        return sample;
    }
}
