// Stand-in for UnityEngine: decodes a downloaded track into an AudioClip (WAV directly, other formats through the ffmpeg program).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip m_Clip;
        bool m_Decoded;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
        }

        public bool streamAudio { get; set; }
        public bool compressed { get; set; }

        public AudioClip audioClip
        {
            get
            {
                if (!m_Decoded && data != null)
                {
                    m_Decoded = true;
                    m_Clip = Decode(data);
                }
                return m_Clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            return ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
        }

        static AudioClip Decode(byte[] bytes)
        {
            if (!IsWav(bytes))
            {
                bytes = ToWav(bytes);
                if (bytes == null || !IsWav(bytes))
                {
                    return null;
                }
            }
            int channels = 0;
            int frequency = 0;
            int bits = 0;
            int format = 0;
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                long size = BitConverter.ToUInt32(bytes, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    frequency = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    if (format == 0xFFFE)
                    {
                        format = BitConverter.ToUInt16(bytes, body + 24);
                    }
                }
                else if (id == "data" && channels > 0)
                {
                    int length = (int)Math.Min(size, bytes.Length - body);
                    float[] samples = ToFloats(bytes, body, length, format, bits);
                    if (samples == null)
                    {
                        return null;
                    }
                    AudioClip clip = AudioClip.Create("", samples.Length / channels, channels, frequency, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + (int)Math.Min(size + (size & 1), int.MaxValue - body);
            }
            return null;
        }

        static float[] ToFloats(byte[] bytes, int offset, int length, int format, int bits)
        {
            if (format == 3 && bits == 32)
            {
                float[] result = new float[length / 4];
                Buffer.BlockCopy(bytes, offset, result, 0, result.Length * 4);
                return result;
            }
            if (format == 1 && bits == 16)
            {
                float[] result = new float[length / 2];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = BitConverter.ToInt16(bytes, offset + i * 2) / 32768f;
                }
                return result;
            }
            if (format == 1 && bits == 8)
            {
                float[] result = new float[length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = (bytes[offset + i] - 128) / 128f;
                }
                return result;
            }
            return null;
        }

        static bool IsWav(byte[] bytes)
        {
            return bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
                && bytes[8] == 'W' && bytes[9] == 'A' && bytes[10] == 'V' && bytes[11] == 'E';
        }

        static byte[] ToWav(byte[] encoded)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-v error -i pipe:0 -c:a pcm_f32le -f wav pipe:1")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                using Process process = Process.Start(info);
                Task writer = Task.Run(() =>
                {
                    try
                    {
                        process.StandardInput.BaseStream.Write(encoded, 0, encoded.Length);
                    }
                    catch (IOException)
                    {
                    }
                    finally
                    {
                        process.StandardInput.Close();
                    }
                });
                Task<string> errors = process.StandardError.ReadToEndAsync();
                using MemoryStream output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                writer.Wait();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Debug.LogWarning("ffmpeg could not decode the audio: " + errors.Result);
                    return null;
                }
                return output.ToArray();
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Debug.LogWarning("The ffmpeg program is needed to decode this audio: " + e.Message);
                return null;
            }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
