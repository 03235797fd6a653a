/*
 * Owns one native face generation context handle and destroys it exactly once, through Dispose or
 * the finalizer.
 */
using System;

public sealed class FaceGenerationContextCPP : IDisposable
{
    private IntPtr handle;

    public IntPtr Handle => handle;

    public bool IsValid => handle != IntPtr.Zero;

    private FaceGenerationContextCPP(IntPtr handle)
    {
        this.handle = handle;
    }

    /// <summary>
    /// A zero handle yields null rather than a wrapper with IsValid false.
    /// </summary>
    public static FaceGenerationContextCPP FromNativeHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
            return null;

        return new FaceGenerationContextCPP(handle);
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            AnimationPluginFunctions.ACC_DestroyFaceGenerationContext(handle);
            handle = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    ~FaceGenerationContextCPP() => Dispose();
}
