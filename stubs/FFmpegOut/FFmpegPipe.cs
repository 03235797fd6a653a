// Stand-in for FFmpegOut: runs the ffmpeg program and pipes raw frames to its standard input.
using System.Diagnostics;
using System.Threading.Tasks;
using Unity.Collections;

namespace FFmpegOut
{
    public sealed class FFmpegPipe
    {
        readonly Process m_Process;
        readonly Task<string> m_Errors;

        public FFmpegPipe(string arguments)
        {
            m_Process = Process.Start(new ProcessStartInfo("ffmpeg", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            m_Errors = m_Process.StandardError.ReadToEndAsync();
            m_Process.StandardOutput.BaseStream.CopyToAsync(System.IO.Stream.Null);
        }

        public void PushFrameData(NativeArray<byte> data)
        {
            byte[] bytes = data.ToArray();
            m_Process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        }

        public void SyncFrameData()
        {
            m_Process.StandardInput.BaseStream.Flush();
        }

        public string CloseAndGetOutput()
        {
            m_Process.StandardInput.Close();
            m_Process.WaitForExit();
            string output = m_Errors.Result;
            m_Process.Dispose();
            return output;
        }
    }
}
