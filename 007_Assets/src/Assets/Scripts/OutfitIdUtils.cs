using System;

public static class OutfitIdUtils
{
    // Runs in field initializers of MonoBehaviours, so no Unity API here.
    public static string GetNewId()
    {
        return Guid.NewGuid().ToString();
    }
}
