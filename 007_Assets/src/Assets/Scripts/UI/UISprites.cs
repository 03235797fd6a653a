using UnityEngine;

/// <summary>
/// Runtime sprite helpers for the UITK UI system.
/// Generates and caches Texture2D-backed Sprites for use by UguiImageElements.
/// All sprites use SPRITEMODE_SIMPLE — UITK's SliceRadius handles nine-slice at render time.
/// </summary>
public static class UISprites
{
    // ── Static sprite cache ───────────────────────────────────

    static Sprite _white, _round8, _round16, _round24, _pill, _pillBorder, _heart;

    // ── Premultiply alpha material ────────────────────────────
    static Material _premulMat;

    public static Material PremultiplyMaterial
    {
        // Uses the shared UIImages material when one exists and loads the shader only as a
        // fallback. The first result is cached for later calls.
        get => _premulMat ?? (_premulMat = UIImages.PremultiplyAlphaMaterial
            ?? new Material(Shader.Find("UI/PremultiplyAlpha")));
    }

    static Material _premulSquaredMat;

    public static Material PremultiplySquaredAlphaMaterial
    {
        get
        {
            if (_premulSquaredMat == null)
            {
                // Copied so that setting _SquareAlphaOutput leaves PremultiplyMaterial users
                // unchanged.
                _premulSquaredMat = new Material(PremultiplyMaterial);
                _premulSquaredMat.name = "PremultiplyAlpha_SquaredAlpha";
                _premulSquaredMat.SetFloat("_SquareAlphaOutput", 1f);
            }
            return _premulSquaredMat;
        }
    }

    /// <summary>1×1 solid white sprite. Use for square filled UI panels.</summary>
    public static Sprite White =>
        _white ?? (_white = Sprite.Create(
            Texture2D.whiteTexture,
            new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 100));

    /// <summary>Filled rounded rect with 8px corners (48×48). Used for Small UITK elements.</summary>
    public static Sprite Round8 =>
        _round8 ?? (_round8 = GenFilledRoundRect(size: 48, radius: 8));

    /// <summary>Filled rounded rect with 16px corners (96×96). Used for Medium UITK elements.</summary>
    public static Sprite Round16 =>
        _round16 ?? (_round16 = GenFilledRoundRect(size: 96, radius: 16));

    /// <summary>Filled rounded rect with 24px corners (128×128). Used for Large UITK elements.</summary>
    public static Sprite Round24 =>
        _round24 ?? (_round24 = GenFilledRoundRect(size: 128, radius: 24));

    /// <summary>Filled rounded rect with 48px corners (160×160) at 200 PPU — used for pill shapes.</summary>
    public static Sprite Pill =>
        _pill ?? (_pill = GenFilledRoundRect(size: 160, radius: 48, ppu: 200));

    /// <summary>White rounded rect outline with 48px corners (160×160) at 200 PPU. Used for stroke on pill shapes.</summary>
    public static Sprite PillBorder =>
        _pillBorder ?? (_pillBorder = GenOutlineRoundRect(size: 160, radius: 48,
                                           thickness: 0.0625f, ppu: 200));

    /// <summary>
    /// 64×64 heart, 2×2 supersampled, with no sprite border, so it scales as a whole.
    /// </summary>
    public static Sprite Heart =>
        _heart ?? (_heart = GenHeartSprite(64));

    /// <summary>Fully circular / pill filled sprite of arbitrary size. Used for bubble backgrounds.</summary>
    public static Sprite GenPill(int width, int height)
    {
        var tex    = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
        var pixels = new Color32[width * height];
        float cx   = (width  - 1) * 0.5f;
        float cy   = (height - 1) * 0.5f;
        // The radius is half the height, so the ends are full semicircles. halfW clamps to 0 when
        // width ≤ height, which gives a circle. Example: 200×40 gives cx 99.5, r 19.5, halfW 80.
        float r    = cy;                          // max possible radius for a pill of this height
        float halfW = Mathf.Max(cx - r, 0f);
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width;  x++)
        {
            float   d  = SDF(x - cx, y - cy, halfW, 0f, r);
            // 1px anti-alias band: d ≤ -1 is opaque, d ≥ 0 is transparent, and in between alpha is
            // 255·-d, e.g. d -0.5 gives 127.
            byte alpha = d <= -1f ? (byte)255 : d >= 0f ? (byte)0 : (byte)(255 * -d);
            pixels[y * width + x] = new Color32(255, 255, 255, alpha);
        }
        tex.SetPixels32(pixels);
        // makeNoLongerReadable drops the CPU copy, so these pixels cannot be read back from the
        // texture afterwards.
        tex.Apply(false, true);
        tex.filterMode = FilterMode.Bilinear;
        return Sprite.Create(tex, new Rect(0, 0, width, height),
                             new Vector2(0.5f, 0.5f), 100f);
    }

    // ── Filled rounded rect ───────────────────────────────────

    /// <summary>
    /// Generates a size×size sprite with a filled rounded rect (white, anti-aliased).
    /// SpriteBorder = (radius+2+1) on each side — all corners are fixed at native size
    /// so arcs are never distorted at any display size. Edges are 1px (tileable row/column).
    /// UITK's SliceRadius then controls the visible corner radius at render time.
    /// </summary>
    public static Sprite GenFilledRoundRect(int size, int radius, float ppu = 100f)
    {
        // +2px padding: 1px transparent border (JFA / UITK edge-flicker fix) + 1px AA headroom
        int texSize = size + 2;
        var tex    = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false, /*linear=*/true);
        var pixels = new Color32[texSize * texSize];

        float cx    = (size - 1) * 0.5f;  // shape center in shape-pixel coords
        // Example: size 48 and radius 8 give cx 23.5 and halfW 15.5, so the shape edge lies 23.5px
        // from centre and fills shape pixels 0..47.
        float halfW = cx - radius;         // corners span [halfW, +radius] from center
        float halfH = halfW;

        // Render shape offset by (+1, +1): shape pixel (px,py) maps to tex pixel (px+1, py+1).
        // Tex border ring [0,0]–[size+1, size+1] = transparent (JFA reads it).
        // Shape body at [1,1]–[size, size] (white, AA edges).
        for (int y = 0; y < texSize; y++)
        for (int x = 0; x < texSize; x++)
        {
            // SDF in shape-pixel coords (tex pixel - 1 offset)
            float d     = SDF(x - 1 - cx, y - 1 - cx, halfW, halfH, radius);
            byte alpha  = d <= -1f ? (byte)255 : d >= 0f ? (byte)0 : (byte)(255 * -d);
            pixels[y * texSize + x] = new Color32(255, 255, 255, alpha);
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        tex.filterMode = FilterMode.Bilinear;

        // Covers the radius, the 1px padding, the 1px AA band and one extra pixel, so the whole
        // arc stays unscaled. Example: radius 8 gives 11 on a 50px texture, which leaves 28px to
        // stretch.
        int border = radius + 2 + 1;

        // Sprite rect = full texSize×texSize (includes padding so UITK knows the true texture size).
        // SpriteBorder equal on all sides.
        return Sprite.Create(tex, new Rect(0, 0, texSize, texSize),
                             new Vector2(0.5f, 0.5f), ppu,
                             0, SpriteMeshType.FullRect,
                             new Vector4(border, border, border, border));
    }

    // ── Outline rounded rect ──────────────────────────────────

    /// <summary>
    /// Same geometry as GenFilledRoundRect but renders only a stroke (ring) at the outer edge.
    /// Use as a child element for border rendering on rounded UITK shapes.
    /// </summary>
    public static Sprite GenOutlineRoundRect(int size, int radius, float thickness,
                                             float ppu = 100f)
    {
        int texSize = size + 2;
        var tex    = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false, true);
        var pixels = new Color32[texSize * texSize];

        float cx    = (size - 1) * 0.5f;
        float halfW = cx - radius;
        float halfH = halfW;
        // The opaque ring spans sdf in [-thickness, 0], just inside the shape edge. Alpha then
        // fades to 0 over 1px on each side, so at PillBorder's 0.0625 almost all the visible
        // stroke is that fade.
        float ht    = thickness * 0.5f;

        for (int y = 0; y < texSize; y++)
        for (int x = 0; x < texSize; x++)
        {
            // Stroke: |sdf + ht| - ht — 1px = thickness, falls over 1px, 0px further out
            float d     = Mathf.Abs(SDF(x - 1 - cx, y - 1 - cx, halfW, halfH, radius) + ht) - ht;
            byte alpha  = d <= 0f ? (byte)255 : d >= 1f ? (byte)0 : (byte)(255 * (1f - d));
            pixels[y * texSize + x] = new Color32(255, 255, 255, alpha);
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        tex.filterMode = FilterMode.Bilinear;

        int border = radius + 2 + 1;
        return Sprite.Create(tex, new Rect(0, 0, texSize, texSize),
                             new Vector2(0.5f, 0.5f), ppu,
                             0, SpriteMeshType.FullRect,
                             new Vector4(border, border, border, border));
    }

    // ── Corner arc sprite ─────────────────────────────────────

    /// <summary>
    /// Generates a texSize×texSize Texture2D containing only the corner arc of a rounded rect.
    /// The Texture2D must be 1:1 with the panel's top-left corner — panel size is never stored.
    /// A parent container is positioned at that same corner with width/height = arc pixel size,
    /// and this texture fills it exactly (rotated in the container for each corner).
    ///
    /// arcRadius  — corner radius in pixels (caller reads this from the USS element).
    /// strokeWidth — line width in pixels.
    /// Shadow UV.y convention: UV.y=0 is the TOP of the sprite = TOP of the UI panel.
    /// The UITK Image element UV maps directly so the sprite drops right in without flipping.
    /// </summary>
    // arcAngle defaults to 90° (full quarter arc). Pass a smaller value to create shallow-notch
    // shapes where the rect depth is less than the arc's natural extent.
    public static Sprite GenCornerArc(int texSize, float arcRadius,
                                      float strokeWidth, float arcAngle = 90f)
    {
        var tex    = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false, true);
        var pixels = new Color32[texSize * texSize];

        // patch is 1.5 × strokeWidth; alpha falls linearly from 1 on the arc to 0 at distance
        // patch. Example: strokeWidth 2 gives patch 3.
        float patch   = strokeWidth * 0.5f * 3f;
        float panelPx = arcRadius + patch;
        float arcCx   = panelPx;
        // The centre sits radius+patch in from the left and from the top row (Texture2D row 0 is
        // the bottom), so the π/2..π arc is the top-left corner with patch pixels of room for its
        // falloff.
        float arcCy   = texSize - 1 - arcRadius - patch;

        // Arc is centered on 135° and spans arcTop−half to arcTop+half.
        // At arcAngle=90° this gives exactly π/2 to π.
        // Smaller angles shorten the arc proportionally for shallow-notch render canvases.
        float arcTop  = Mathf.PI * 0.75f;              // 135°
        float half    = arcAngle * 0.5f * Mathf.Deg2Rad;
        float arcMin  = arcTop - half;
        float arcMax  = arcTop + half;

        for (int row = 0; row < texSize; row++)
        {
            for (int col = 0; col < texSize; col++)
            {
                float dx    = col - arcCx;
                float pyFlip = row - arcCy;
                // Pixels past the arc's ends are measured to the endpoint at the clamped angle, so
                // the ends fade out round instead of being cut off.
                float theta  = Mathf.Clamp(Mathf.Atan2(pyFlip, dx), arcMin, arcMax);
                float nx     = arcCx + arcRadius * Mathf.Cos(theta);
                float ny     = arcCy + arcRadius * Mathf.Sin(theta);
                float cx2    = col - nx;
                float cy2    = row - ny;
                float dist   = Mathf.Sqrt(cx2*cx2 + cy2*cy2);
                float alpha  = Mathf.Clamp01(1f - dist / patch);
                byte a       = (byte)(alpha * 255);
                pixels[row * texSize + col] = new Color32(255, 255, 255, a);
            }
        }

        tex.SetPixels32(pixels);
        tex.Apply(false, makeNoLongerReadable: true);
        tex.filterMode = FilterMode.Bilinear;
        // A pivot of (0, 1) is the top-left, which puts the sprite's origin at the panel corner it
        // covers.
        return Sprite.Create(tex,
            new Rect(0, 0, texSize, texSize),
            new Vector2(0f, 1f),
            pixelsPerUnit: 100f);
    }

    // ── SDF helper ────────────────────────────────────────────

    /// <summary>Signed distance for a rounded rect whose quarter-arcs start at ±(halfW, halfH) from center.</summary>
    public static float SDF(float px, float py, float halfW, float halfH, float r)
    {
        // Inside the straight-edged core q is 0, so the result bottoms out at -r. Callers only
        // tell apart values within about 1px of the edge.
        float qx = Mathf.Max(Mathf.Abs(px) - halfW, 0f);
        float qy = Mathf.Max(Mathf.Abs(py) - halfH, 0f);
        return Mathf.Sqrt(qx * qx + qy * qy) - r;
    }

    static Sprite GenHeartSprite(int size)
    {
        var tex    = new Texture2D(size, size, TextureFormat.RGBA32, false, /*linear=*/true);
        var pixels = new Color32[size * size];

        // Heart SDF with 2×2 supersampling for crisp edges
        for (int row = 0; row < size; row++)
        for (int col = 0; col < size; col++)
        {
            int inside = 0;
            for (int sy = 0; sy < 2; sy++)
            for (int sx = 0; sx < 2; sx++)
            {
                // Samples sit at the quarter and three-quarter points of each pixel. Alpha is
                // inside×255/4, so it can only be 0, 63, 127, 191 or 255.
                float u = (col + (sx + 0.5f) * 0.5f) / size;   // 0=left, 1=right
                float v = (row + (sy + 0.5f) * 0.5f) / size;   // 0=bottom, 1=top (Texture2D y=0 is bottom)

                // Heart equation: (x² + y² - 1)³ - x²·y³ ≤ 0
                float x  = (u - 0.5f) * 2.4f;
                float y  = (v - 0.5f) * 2.4f + 0.1f;   // shift up so point sits at texture center
                float x2 = x * x;
                float y2 = y * y;
                float q  = x2 + y2 - 1f;
                if (q * q * q - x2 * y2 * y <= 0f) inside++;
            }
            byte alpha = (byte)(inside * 255 / 4);
            pixels[row * size + col] = new Color32(255, 255, 255, alpha);
        }

        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        tex.filterMode = FilterMode.Bilinear;
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

}
