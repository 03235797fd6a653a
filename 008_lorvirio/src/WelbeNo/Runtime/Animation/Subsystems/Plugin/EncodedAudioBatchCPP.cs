/*
 * Owns one native encoded audio batch handle and destroys it with ACC_DestroyEncodedBatch once,
 * through Dispose or the finalizer.
 */
using System;

public sealed class EncodedAudioBatchCPP : IDisposable
{
    private IntPtr handle;

    public IntPtr Handle => handle;

    public bool IsValid => handle != IntPtr.Zero;

    private EncodedAudioBatchCPP(IntPtr handle)
    {
        this.handle = handle;
    }

    /// <summary>
    /// A zero handle yields null rather than a wrapper with IsValid false.
    /// </summary>
    public static EncodedAudioBatchCPP FromNativeHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
            return null;

        return new EncodedAudioBatchCPP(handle);
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            AnimationPluginFunctions.ACC_DestroyEncodedBatch(handle);
            handle = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    ~EncodedAudioBatchCPP() => Dispose();
}
