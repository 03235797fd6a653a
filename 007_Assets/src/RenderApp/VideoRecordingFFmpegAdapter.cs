using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FFmpegOut;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenderApp.Recording
{
    /// <summary>
    /// Records a camera for a fixed duration to an MP4 through ffmpeg (VideoRecordingCamera renders the frames).
    /// The audio track is muxed in when the adapter is disposed, so the WAV may be written after the video finished.
    /// </summary>
    public sealed class VideoRecordingFFmpegAdapter : IDisposable
    {
        public struct Params
        {
            public float duration;
            public int fps;
            public int width;
            public int height;
            public string outputPath;
            public string wavPath;
            public FFmpegPreset preset;
        }

        private readonly Params parameters;
        private readonly string videoPath;
        private VideoRecordingCamera recordingCamera;
        private FFmpegPipe pipe;
        private bool videoFinished;

        public VideoRecordingFFmpegAdapter(in Params parameters, Camera camera)
        {
            this.parameters = parameters;
            videoPath = parameters.outputPath + ".video.mp4";
            pipe = new FFmpegPipe($"-y -loglevel error -f rawvideo -pix_fmt bgra -s {parameters.width}x{parameters.height} " +
                                  $"-r {parameters.fps} -i - {VideoCodec(parameters.preset)} -pix_fmt yuv420p \"{videoPath}\"");

            // VideoRecordingCamera reads its settings one frame after it is enabled
            recordingCamera = camera.gameObject.AddComponent<VideoRecordingCamera>();
            recordingCamera.videoDuration = parameters.duration;
            recordingCamera.videoWidth = parameters.width;
            recordingCamera.videoHeight = parameters.height;
            recordingCamera.expectedFPS = parameters.fps;
            recordingCamera.VideoFrameRendered += OnVideoFrameRendered;
            Debug.Log($"[RenderApp] Recording {parameters.duration:F2}s at {parameters.fps} fps, " +
                      $"{parameters.width}x{parameters.height} to {parameters.outputPath}");
        }

        private static string VideoCodec(FFmpegPreset preset)
        {
            return preset == FFmpegPreset.H264_MacOS
                ? "-c:v h264_videotoolbox -b:v 20M"
                : "-c:v libx264 -preset medium -crf 18";
        }

        private void OnVideoFrameRendered(RenderTexture renderTexture, float deltaTime)
        {
            AsyncGPUReadback.Request(renderTexture, 0, request =>
            {
                if (!request.hasError && pipe != null)
                {
                    pipe.PushFrameData(request.GetData<byte>());
                }
                recordingCamera?.FreeRenderTexture();
            });
        }

        public async Task WaitForFinish(CancellationToken cancellationToken)
        {
            while (recordingCamera != null && recordingCamera.enabled)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    recordingCamera.Cancel();
                    break;
                }
                await Task.Yield();
            }

            FFmpegPipe finishedPipe = pipe;
            pipe = null;
            string output = await Task.Run(() => finishedPipe.CloseAndGetOutput());
            if (!string.IsNullOrWhiteSpace(output))
            {
                Debug.Log("[RenderApp] ffmpeg: " + output);
            }
            videoFinished = !cancellationToken.IsCancellationRequested && File.Exists(videoPath);
        }

        public void Dispose()
        {
            if (recordingCamera != null)
            {
                recordingCamera.VideoFrameRendered -= OnVideoFrameRendered;
                UnityEngine.Object.Destroy(recordingCamera);
                recordingCamera = null;
            }

            pipe?.CloseAndGetOutput();
            pipe = null;

            if (videoFinished)
            {
                MuxAudio();
            }
            if (File.Exists(videoPath))
            {
                File.Delete(videoPath);
            }
        }

        private void MuxAudio()
        {
            if (string.IsNullOrEmpty(parameters.wavPath) || !File.Exists(parameters.wavPath))
            {
                Debug.LogWarning($"[RenderApp] No audio at '{parameters.wavPath}', the video is saved without sound");
                File.Copy(videoPath, parameters.outputPath, true);
                return;
            }

            string output = new FFmpegPipe($"-y -loglevel error -i \"{videoPath}\" -i \"{parameters.wavPath}\" " +
                                           $"-c:v copy -c:a aac -shortest \"{parameters.outputPath}\"").CloseAndGetOutput();
            if (!string.IsNullOrWhiteSpace(output))
            {
                Debug.Log("[RenderApp] ffmpeg: " + output);
            }
        }
    }
}
