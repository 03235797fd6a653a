using System;
using System.IO;

/// <summary>
/// Protobuf framing for the Pipecat wire protocol (pipecat-ai/protobuf-schemas).
/// Incoming frame types: TextFrame (field 1), AudioRawFrame (field 2),
/// TranscriptionFrame (field 3) and message (field 4).
/// AudioRawFrame carries PCM audio. No NuGet needed.
/// </summary>
public static class PipecatFrames
{
    // ────────────────────────────────────────────────────────────────────────
    //  Serialization
    // ────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Serialize an AudioRawFrame.
    /// audio (field 3, bytes), sample_rate (field 4, uint32), num_channels (field 5, uint32).
    /// Wrapped as Frame.audio (field 2, length-delimited message).
    /// </summary>
    public static byte[] SerializeAudioFrame(byte[] pcmBytes, int offset, int length, uint sampleRate, uint numChannels)
    {
        using (var inner = new MemoryStream(length + 16))
        {
            WriteLengthDelimited(inner, 3, pcmBytes, offset, length);
            WriteVarintField(inner, 4, sampleRate);
            WriteVarintField(inner, 5, numChannels);

            var innerArray = inner.ToArray();
            using (var outer = new MemoryStream(innerArray.Length + 4))
            {
                WriteLengthDelimited(outer, 2, innerArray, 0, innerArray.Length);
                return outer.ToArray();
            }
        }
    }

    /// <summary>
    /// Serialize an OutputImageRawFrame for the screenshot bridge. Screenshot fields
    /// are custom: image=3, format=4, caption=7, clientTs=8, attachOnly=9.
    /// Wrapped as ScreenshotImageFrame (Frame.field 5).
    /// </summary>
    public static byte[] SerializeScreenshotFrame(
        byte[] imageData,
        string mimeType,
        string caption,
        string clientTs,
        bool attachOnly)
    {
        using (var inner = new MemoryStream(imageData.Length + 64))
        {
            WriteLengthDelimited(inner, 3, imageData, 0, imageData.Length);
            WriteStringField(inner, 4, mimeType);
            WriteStringField(inner, 7, caption);
            WriteStringField(inner, 8, clientTs);
            WriteBoolField(inner, 9, attachOnly);

            var innerArray = inner.ToArray();
            using (var outer = new MemoryStream(innerArray.Length + 4))
            {
                WriteLengthDelimited(outer, 5, innerArray, 0, innerArray.Length);
                return outer.ToArray();
            }
        }
    }

    /// <summary>
    /// Serialize a camera frame — same custom OutputImageRawFrame shape as
    /// SerializeScreenshotFrame, but wrapped as CameraImageFrame (Frame.field 6).
    /// </summary>
    public static byte[] SerializeCameraFrame(
        byte[] imageData,
        string mimeType,
        string caption,
        string clientTs,
        bool attachOnly)
    {
        using (var inner = new MemoryStream(imageData.Length + 64))
        {
            WriteLengthDelimited(inner, 3, imageData, 0, imageData.Length);
            WriteStringField(inner, 4, mimeType);
            WriteStringField(inner, 7, caption);
            WriteStringField(inner, 8, clientTs);
            WriteBoolField(inner, 9, attachOnly);

            var innerArray = inner.ToArray();
            using (var outer = new MemoryStream(innerArray.Length + 4))
            {
                WriteLengthDelimited(outer, 6, innerArray, 0, innerArray.Length);
                return outer.ToArray();
            }
        }
    }

    /// <summary>
    /// Serialize an RTVIMessageFrame from the official pipecat-ai/protobuf-schemas repo.
    /// Native struct: `RTVIMessage { string d = 1; }` where `d` is a stringified JSON
    /// of the RTVI application message ({label, type, data}). Wired as Frame field 4.
    /// </summary>
    public static byte[] SerializeMessageFrame(string json)
    {
        var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
        using (var innerStream = new MemoryStream(jsonBytes.Length + 8))
        {
            WriteLengthDelimited(innerStream, 1, jsonBytes, 0, jsonBytes.Length);
            var innerArray = innerStream.ToArray();

            using (var outer = new MemoryStream(innerArray.Length + 4))
            {
                WriteLengthDelimited(outer, 4, innerArray, 0, innerArray.Length);
                return outer.ToArray();
            }
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    //  Deserialization
    // ────────────────────────────────────────────────────────────────────────

    public struct ParsedFrame
    {
        /// <summary>Frame type: unknown (0), text (1), audio (2), transcription (3), message (4).</summary>
        public FrameType type;
        /// <summary>If type == Audio, the PCM data.</summary>
        public AudioData audio;
        /// <summary>If type == Text/Transcription, the plain content (field 3 of TextFrame and TranscriptionFrame). Null otherwise.</summary>
        public string text;
        /// <summary>If type == Message, the JSON envelope from Frame.message (field 4). The string is a {label, type, data} RTVI app message. Null otherwise.</summary>
        public string messageJson;
    }

    public struct AudioData
    {
        public byte[] pcmBytes;
        public uint sampleRate;
        public uint numChannels;
    }

    public enum FrameType
    {
        Unknown = 0,
        Text = 1,
        Audio = 2,
        Transcription = 3,
        Message = 4,
    }

    /// <summary>
    /// Deserialize a Frame from serialized bytes. Handles text (field 1),
    /// audio (field 2), transcription (field 3), and message (field 4). Unknown
    /// fields are skipped. The Message variant wraps an RTVIMessage with
    /// its `d` field carrying a JSON string.
    /// </summary>
    public static ParsedFrame Deserialize(byte[] data)
    {
        var result = new ParsedFrame { type = FrameType.Unknown };
        int pos = 0;

        while (pos < data.Length)
        {
            int fieldNumber = ReadFieldKey(data, ref pos, out int wireType);
            if (fieldNumber < 0) break;

            if (wireType == 2) // length-delimited
            {
                int length = (int)ReadVarint(data, ref pos);
                if (pos + length > data.Length) break;

                switch (fieldNumber)
                {
                    case 1: // TextFrame
                        result.type = FrameType.Text;
                        result.text = ExtractStringField(data, pos, length, 3);
                        break;

                    case 2: // AudioRawFrame
                        result.type = FrameType.Audio;
                        result.audio = ParseAudioRawFrame(data, pos, length);
                        break;

                    case 3: // TranscriptionFrame (field 3 = text, like TextFrame)
                        result.type = FrameType.Transcription;
                        result.text = ExtractStringField(data, pos, length, 3);
                        break;

                    case 4: // RTVIMessageFrame  { string d = 1 }
                        result.type = FrameType.Message;
                        result.messageJson = ExtractStringField(data, pos, length, 1);
                        break;
                    // Image frames are outbound only; the client never expects to receive one back.
                }

                pos += length;
            }
            else if (wireType == 0) // varint
            {
                ReadVarint(data, ref pos); // skip
            }
            else
            {
                break; // unknown wire type
            }
        }

        return result;
    }

    private static AudioData ParseAudioRawFrame(byte[] data, int start, int length)
    {
        var frame = default(AudioData);
        int pos = start;
        int end = start + length;

        while (pos < end)
        {
            int fieldNumber = ReadFieldKey(data, ref pos, out int wireType);
            if (fieldNumber < 0) break;

            if (wireType == 2)
            {
                int fieldLength = (int)ReadVarint(data, ref pos);
                if (pos + fieldLength > end) break;

                if (fieldNumber == 3) // audio bytes
                {
                    frame.pcmBytes = new byte[fieldLength];
                    Array.Copy(data, pos, frame.pcmBytes, 0, fieldLength);
                }
                pos += fieldLength;
            }
            else if (wireType == 0)
            {
                ulong val = ReadVarint(data, ref pos);
                if (fieldNumber == 4) frame.sampleRate = (uint)val;
                else if (fieldNumber == 5) frame.numChannels = (uint)val;
            }
            else break;
        }

        return frame;
    }

    private static string ExtractStringField(byte[] data, int start, int length, int targetField)
    {
        int pos = start;
        int end = start + length;

        while (pos < end)
        {
            int fieldNumber = ReadFieldKey(data, ref pos, out int wireType);
            if (fieldNumber < 0) break;

            if (wireType == 2)
            {
                int fieldLength = (int)ReadVarint(data, ref pos);
                if (pos + fieldLength > end) break;

                if (fieldNumber == targetField)
                {
                    return System.Text.Encoding.UTF8.GetString(data, pos, fieldLength);
                }
                pos += fieldLength;
            }
            else if (wireType == 0)
            {
                ReadVarint(data, ref pos);
            }
            else break;
        }

        return null;
    }

    // ────────────────────────────────────────────────────────────────────────
    //  Low-level encoding helpers
    // ────────────────────────────────────────────────────────────────────────

    private static ulong ReadVarint(byte[] data, ref int pos)
    {
        ulong result = 0;
        int shift = 0;
        while (pos < data.Length)
        {
            byte b = data[pos++];
            result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        return result;
    }

    private static int ReadFieldKey(byte[] data, ref int pos, out int wireType)
    {
        if (pos >= data.Length) { wireType = -1; return -1; }
        ulong key = ReadVarint(data, ref pos);
        wireType = (int)(key & 7);
        return (int)(key >> 3);
    }

    private static void WriteVarint(Stream s, ulong value)
    {
        while (value > 0x7F)
        {
            s.WriteByte((byte)(value & 0x7F | 0x80));
            value >>= 7;
        }
        s.WriteByte((byte)(value & 0x7F));
    }

    private static void WriteVarintField(Stream s, int fieldNumber, uint value)
    {
        if (value == 0) return; // protobuf omits default values
        WriteVarint(s, (ulong)(fieldNumber << 3 | 0));
        WriteVarint(s, value);
    }

    private static void WriteLengthDelimited(Stream s, int fieldNumber, byte[] data, int offset, int length)
    {
        WriteVarint(s, (ulong)(fieldNumber << 3 | 2));
        WriteVarint(s, (ulong)length);
        s.Write(data, offset, length);
    }

    private static void WriteStringField(Stream s, int fieldNumber, string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        WriteLengthDelimited(s, fieldNumber, bytes, 0, bytes.Length);
    }

    private static void WriteBoolField(Stream s, int fieldNumber, bool value)
    {
        if (!value) return;
        WriteVarint(s, (ulong)(fieldNumber << 3 | 0));
        WriteVarint(s, 1);
    }
}
