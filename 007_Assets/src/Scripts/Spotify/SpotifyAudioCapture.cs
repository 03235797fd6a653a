/*
 * Captures audio from one process through NativeAudioCapture and forwards it as float blocks with
 * their sample rate. StartCapture opens the native source and starts ReadLoop on a background
 * thread. ReadLoop polls into a shared buffer, sleeps 10 ms when nothing arrives, and hands each
 * block to Ingest. Ingest updates the activity flag and raises OnAudioCaptured on that thread with
 * a fresh copy. StopCapture ends the loop before disposing the native source.
 */
using System;
using System.Threading;
using UnityEngine;

public class SpotifyAudioCapture : IAudioCaptureSource, IDisposable
{
    private NativeAudioCapture native;
    private readonly float[] readBuf = new float[4800];
    private Thread readThread;
    private volatile bool running;
    private volatile bool hasAudioActivity;
    private int sampleRate;

    public event Action<float[], int> OnAudioCaptured;
    public bool IsCapturing { get; private set; }
    public bool HasAudioActivity => hasAudioActivity;

    public bool StartCapture(int spotifyProcessId)
    {
        if (IsCapturing)
        {
            return true;
        }

        native = new NativeAudioCapture();
        if (!native.Start((uint)spotifyProcessId))
        {
            native.Dispose();
            native = null;
            return false;
        }
        sampleRate = native.SampleRate;

        running = true;
        IsCapturing = true;

        readThread = new Thread(ReadLoop) { IsBackground = true, Name = "AudioCaptureRead" };
        readThread.Start();

        return true;
    }

    public void StopCapture()
    {
        running = false;
        // Waits at most 500 ms for the loop to exit before the native source it reads from is
        // disposed.
        readThread?.Join(500);
        readThread = null;

        native?.Dispose();
        native = null;

        hasAudioActivity = false;
        IsCapturing = false;
    }

    public void Dispose()
    {
        StopCapture();
    }

    private void ReadLoop()
    {
        while (running)
        {
            int count = native?.Read(readBuf) ?? 0;
            if (count > 0)
            {
                Ingest(readBuf, count);
            }
            else
            {
                Thread.Sleep(10);
            }
        }
    }

    private void Ingest(float[] buf, int count)
    {
        double sum = 0;
        for (int i = 0; i < count; i++)
            sum += (double)buf[i] * buf[i];
        float rms = (float)Math.Sqrt(sum / count);
        // Activity means the block's RMS exceeds 0.0015: samples 0.002 and -0.002 give sqrt(8e-6 /
        // 2) = 0.002, so the flag is set.
        hasAudioActivity = rms > 0.0015f;

        float[] view = new float[count];
        Array.Copy(buf, view, count);
        OnAudioCaptured?.Invoke(view, sampleRate);
    }
}
