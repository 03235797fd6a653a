/// <summary>Client feature switches.</summary>
public static class FeatureFlags
{
    /// <summary>Off: the activity controller decides Idle and leaves any running activity.</summary>
    public static bool ActivityAnimationsEnabled = true;
}
