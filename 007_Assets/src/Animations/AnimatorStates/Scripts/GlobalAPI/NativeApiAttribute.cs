using System;

/// <summary>
/// Attribute indicates that marked class is being called from native code,
/// it is used for development purposes and holds the name of the native header
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class NativeApiAttribute : Attribute
{
    public NativeApiAttribute(string headerName)
    {
        HeaderName = headerName;
    }

    /// <summary>
    /// Settable after construction, so HeaderName may differ from the constructor argument.
    /// </summary>
    public string HeaderName { get; set; }
}
