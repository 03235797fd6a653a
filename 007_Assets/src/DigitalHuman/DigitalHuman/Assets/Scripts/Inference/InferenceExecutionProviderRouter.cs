using UnityEngine;

/// <summary>
/// Base class for enablers that declare which inference execution provider a feature route should
/// use.
/// </summary>
public abstract class InferenceExecutionProviderRouter : MonoBehaviour
{
    /// <summary>
    /// Each subclass decides the route its feature uses.
    /// </summary>
    public abstract InferenceRoute Resolve();
}
