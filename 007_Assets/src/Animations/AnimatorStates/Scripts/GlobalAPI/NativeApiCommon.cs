using System;
using UnityEngine;

public static class NativeApiCommon
{
    // Check SceneLoop instance is not null and throw exception if it is
    public static void CheckInstance()
    {
        // Throws plain Exception, so callers cannot catch a narrower type.
        if (SceneLoop.INSTANCE == null)
        {
            throw new Exception("Character is not ready. INSTANCE is null");
        }
    }
}
