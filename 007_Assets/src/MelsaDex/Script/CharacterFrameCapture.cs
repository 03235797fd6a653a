using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Coroutine-based capture that waits for end of frame before reading back pixels.
/// Must run in the same frame as the character rendering that needs to be captured.
/// </summary>
public static class CharacterFrameCapture
{
    private const int MaxWidth = 512;

    public static IEnumerator Capture(Action<byte[]> onDone)
    {
        // ReadPixels must run after the frame has finished rendering, otherwise it reads an
        // incomplete back buffer.
        yield return new WaitForEndOfFrame();
        // onDone receives null when the screen size is zero or the capture throws.
        onDone(CaptureNow());
    }

    private static byte[] CaptureNow()
    {
        try
        {
            int fullWidth = Screen.width;
            int fullHeight = Screen.height;
            if (fullWidth <= 0 || fullHeight <= 0)
                return null;

            var captured = new Texture2D(fullWidth, fullHeight, TextureFormat.RGBA32, mipChain: false);
            captured.ReadPixels(new Rect(0, 0, fullWidth, fullHeight), 0, 0, recalculateMipMaps: false);
            captured.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            var full = captured.GetPixels32();
            // The pixels are already copied into full, so the deferred Destroy does not affect
            // them.
            UnityEngine.Object.Destroy(captured);

            // Convert premultiplied alpha to straight alpha so that anti-aliased edge
            // pixels (alpha < 255) don't appear dark/black when the OpenAI API renders
            // the transparent image over its own background.
            for (int i = 0; i < full.Length; i++)
            {
                var p = full[i];
                // Alpha 0 is skipped to avoid dividing by zero, and opaque pixels need no change.
                // For example, r 64 at a 128 becomes 127.
                if (p.a > 0 && p.a < 255)
                {
                    full[i] = new Color32(
                        (byte)Mathf.Min(255, p.r * 255 / p.a),
                        (byte)Mathf.Min(255, p.g * 255 / p.a),
                        (byte)Mathf.Min(255, p.b * 255 / p.a),
                        p.a);
                }
            }

            // Downscale for vision-model perception. OpenAI auto-downscales to 512px
            // anyway, so sending full resolution just bloats Base64 size (~47x at 8K).
            int outW = fullWidth, outH = fullHeight;
            var outPixels = full;
            if (fullWidth > MaxWidth)
            {
                outW = MaxWidth;
                // Keeps the aspect ratio; 1920x1080 becomes 512x288.
                outH = Mathf.Max(1, fullHeight * MaxWidth / fullWidth);
                outPixels = new Color32[outW * outH];
                for (int y = 0; y < outH; y++)
                {
                    // Integer order matters: the source row is picked first and then multiplied by
                    // the row length to get its start index. For example, y = 1 at 1080 to 288
                    // picks row 3.
                    int srcRow = y * fullHeight / outH * fullWidth; // bilinear-free nearest row
                    for (int x = 0; x < outW; x++)
                        outPixels[y * outW + x] = full[srcRow + x * fullWidth / outW];
                }
            }

            var final = new Texture2D(outW, outH, TextureFormat.RGBA32, mipChain: false);
            final.SetPixels32(outPixels);
            var png = final.EncodeToPNG();
            UnityEngine.Object.Destroy(final);
            return png;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CharacterFrameCapture] capture failed: " + e.Message);
            return null;
        }
    }
}
