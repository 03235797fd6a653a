/*
 * Owns one native body generation context handle and destroys it exactly once, through Dispose or
 * the finalizer.
 */
using System;

public sealed class BodyGenerationContextCPP : IDisposable
{
    private IntPtr handle;

    public IntPtr Handle => handle;

    public bool IsValid => handle != IntPtr.Zero;

    private BodyGenerationContextCPP(IntPtr handle)
    {
        this.handle = handle;
    }

    /// <summary>
    /// A zero handle yields null rather than a wrapper with IsValid false.
    /// </summary>
    public static BodyGenerationContextCPP FromNativeHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
            return null;

        return new BodyGenerationContextCPP(handle);
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            AnimationPluginFunctions.ACC_DestroyBodyGenerationContext(handle);
            handle = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    ~BodyGenerationContextCPP() => Dispose();
}
