using System.Globalization;
using UnityEngine;

// Unity version stamped at build time, read from the unity_version text resource.
public static class UnityVersion
{
    private const string ResourceName = "unity_version";

    private static long? cachedValue;

    // 0 when the file is missing or unreadable.
    public static long Value
    {
        get
        {
            // The 0 fallback is cached too, so a missing resource is looked up only once per
            // session.
            if (cachedValue.HasValue) return cachedValue.Value;

            var file = Resources.Load<TextAsset>(ResourceName);
            // NumberStyles.None rejects signs, separators and surrounding whitespace, which is why
            // the text is trimmed first.
            if (file != null
                && long.TryParse(
                    file.text.Trim(),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var revision))
            {
                cachedValue = revision;
            }
            else
            {
                cachedValue = 0;
            }

            return cachedValue.Value;
        }
    }
}
