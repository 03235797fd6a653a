using System;

/// <summary>Senses what the user is doing; Detect() is a cheap per-frame snapshot.</summary>
public interface IActivityDetector : IDisposable
{
    DetectionContext Detect();
}
