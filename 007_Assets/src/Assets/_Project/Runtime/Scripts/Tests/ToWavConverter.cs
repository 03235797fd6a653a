/*
 * Encodes float samples as 16-bit little-endian PCM, either as a complete WAV with a 44-byte RIFF
 * header or as raw data. Save first writes a zeroed header and then the samples. Once the total
 * length is known, it seeks back and fills in the real header. TrimSilence removes leading and
 * trailing samples with magnitude at or below min, in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class ToWavConverter
{
    const int HeaderSize = 44;

    public static byte[] Save(List<float> samples, int frequency, int channels)
    {
        // Capacity is 2 bytes per sample plus the header, so the stream does not grow while
        // writing.
        using var memoryStream = new MemoryStream(samples.Count * 2 + HeaderSize);
        WriteEmptyHeader(memoryStream);
        ConvertAndWrite(memoryStream, samples);
        // samples.Count is the total number of values written, so for interleaved multi-channel
        // data it counts every channel.
        WriteHeader(memoryStream, frequency, channels, samples.Count);
        return memoryStream.ToArray();
    }

    public static byte[] SaveWithoutHeader(List<float> samples)
    {
        using var memoryStream = new MemoryStream(samples.Count * 2);
        ConvertAndWrite(memoryStream, samples);
        return memoryStream.ToArray();
    }
    
    /// <summary>
    /// Example with min 0.05 on [0, 0.01, 0.5, 0.2, 0]: the front scan stops at 2 and removes two,
    /// giving [0.5, 0.2, 0]. The back scan stops at 1 and removes one, giving [0.5, 0.2]. An
    /// all-quiet list ends empty.
    /// </summary>
    public static void TrimSilence(List<float> samples, float min)
    {
        int i=0;
        for(;i<samples.Count;i++)
        {
            if(Mathf.Abs(samples[i])>min)
            {
                break;
            }
        }
        if (i > 0)
            samples.RemoveRange(0, i);

        i = samples.Count - 1;
        // The backward scan stops at index 1, so index 0 is never examined; after the front trim
        // it is either a loud sample or the list is empty.
        for (; i > 0; i--)
        {
            if (Mathf.Abs(samples[i]) > min)
            {
                break;
            }
        }
        if (samples.Count > 0)
            samples.RemoveRange(i + 1, samples.Count - i - 1);
    }

    static void WriteEmptyHeader(MemoryStream memoryStream)
    {
        byte emptyByte = new byte();

        for (int i = 0; i < HeaderSize; i++)
        {
            memoryStream.WriteByte(emptyByte);
        }
    }

    static void ConvertAndWrite(MemoryStream memoryStream, List<float> samples)
    {
        int intMax = short.MaxValue;

        for (int i = 0; i < samples.Count; i++)
        {
            // Samples are scaled by 32767 and truncated, so input is expected in [-1, 1]. Example:
            // 0.5 becomes 16383.
            GetBytes((short)(samples[i] * intMax), out var byte0, out var byte1);

            memoryStream.WriteByte(byte0);
            memoryStream.WriteByte(byte1);
        }
    }

    /// <summary>
    /// Low byte first, as WAV requires. Example: 16383 (0x3FFF) is written as 0xFF then 0x3F.
    /// </summary>
    static void GetBytes(short input, out byte byte0, out byte byte1)
    {
        byte0 = (byte)(input & 0x00ff);
        byte1 = (byte)((input & 0xff00) >> 8);
    }

    /// <summary>
    /// Overwrites the 44 zero bytes from the start, in WAV field order. BitConverter follows the
    /// host byte order, and only the first four bytes of the 8-byte length are written, which on a
    /// little-endian host is its low 32 bits.
    /// </summary>
    static void WriteHeader(MemoryStream memoryStream, int frequency, int channels, int samples)
    {
        int hz = frequency;

        memoryStream.Seek(0, SeekOrigin.Begin);

        Byte[] riff = Encoding.UTF8.GetBytes("RIFF");
        memoryStream.Write(riff, 0, 4);

        // The stream already holds the data at this point, so Length - 8 is the RIFF chunk size.
        Byte[] chunkSize = BitConverter.GetBytes(memoryStream.Length - 8);
        memoryStream.Write(chunkSize, 0, 4);

        Byte[] wave = Encoding.UTF8.GetBytes("WAVE");
        memoryStream.Write(wave, 0, 4);

        Byte[] fmt = Encoding.UTF8.GetBytes("fmt ");
        memoryStream.Write(fmt, 0, 4);

        // A fmt chunk size of 16 and audio format 1 mark plain PCM.
        Byte[] subChunk1 = BitConverter.GetBytes(16);
        memoryStream.Write(subChunk1, 0, 4);

        UInt16 one = 1;

        Byte[] audioFormat = BitConverter.GetBytes(one);
        memoryStream.Write(audioFormat, 0, 2);

        Byte[] numChannels = BitConverter.GetBytes((short)channels);
        memoryStream.Write(numChannels, 0, 2);

        Byte[] sampleRate = BitConverter.GetBytes(hz);
        memoryStream.Write(sampleRate, 0, 4);

        // Two bytes per sample per channel; 48000 Hz mono, for example, gives 96000.
        Byte[] byteRate = BitConverter.GetBytes(hz * channels * 2);
        memoryStream.Write(byteRate, 0, 4);

        UInt16 blockAlign = (ushort)(channels * 2);
        memoryStream.Write(BitConverter.GetBytes(blockAlign), 0, 2);

        UInt16 bps = 16;
        Byte[] bitsPerSample = BitConverter.GetBytes(bps);
        memoryStream.Write(bitsPerSample, 0, 2);

        Byte[] datastring = Encoding.UTF8.GetBytes("data");
        memoryStream.Write(datastring, 0, 4);

        Byte[] subChunk2 = BitConverter.GetBytes(samples * 2);
        memoryStream.Write(subChunk2, 0, 4);
    }
}
