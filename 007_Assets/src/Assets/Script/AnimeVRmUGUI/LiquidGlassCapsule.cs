using UnityEngine;
using UnityEngine.UI;

// Drives Shaders/UI_LiquidGlassCapsule.shader: pill shape, border, highlight & squircle support.
// Use this directly on any visual element that need to distinguish foreground / overlay elements, like:
//   - tooltip buttons on top of the camera
//   - capsule control bar
//   - confirm/save dialog
// Inspired by Apple Liquid Glass / Frosted Glass UI for Games
// Usage:
//   - set color, border, radius, squircle, highlight strength and width directly on the component
//   - `SetColors(fill, border, hl)` update the color
//   - `SetAlpha(a)` update the alpha/transparency of the fill and border, allow the element to fade in/out
//   - `SetCornerRadius(r)` to match the height of the element to maintain the pill shape
[RequireComponent(typeof(RawImage))]
[DisallowMultipleComponent]
public sealed class LiquidGlassCapsule : MonoBehaviour
{
    // Shape 
    [Header("Shape")]
    [Tooltip("Corner radius in screen pixels. Set to half the element height for a true pill/capsule.")]
    [SerializeField, Min(0f)] float cornerRadius = 24f;

    // Fill 
    [Header("Fill")]
    [SerializeField] Color fillColor = new Color(1f, 1f, 1f, 0.18f);

    // Border 
    [Header("Border")]
    [SerializeField] Color borderColor = new Color(1f, 1f, 1f, 0.22f);
    [SerializeField, Min(0f)] float borderWidth = 1f;

    // Highlight
    [Header("Highlight")]
    [SerializeField] Color highlightColor = new Color(1f, 1f, 1f, 0.20f);
    [Tooltip("Vertical fraction of the shape that receives the highlight (measured from top).")]
    [SerializeField, Range(0f, 1f)] float highlightHeight = 0.35f;
    [Tooltip("Width of the highlight band in screen pixels.")]
    [SerializeField, Min(0f)] float highlightWidth = 2f;
    [SerializeField, Range(0f, 2f)] float highlightStrength = 1f;

    // Squircle 
    [Header("Squircle")]
    [Tooltip("Superellipse exponent. 2.0 = standard circle corners. 4-5 = iOS-style squircle.")]
    [SerializeField, Range(2f, 8f)] float squircleN = 2f;

    // Cached GPU property IDs 
    static readonly int P_FillColor = Shader.PropertyToID("_FillColor");
    static readonly int P_BorderColor = Shader.PropertyToID("_BorderColor");
    static readonly int P_BorderWidth = Shader.PropertyToID("_BorderWidth");
    static readonly int P_CornerRadiusPx = Shader.PropertyToID("_CornerRadiusPx");
    static readonly int P_RectMinPx = Shader.PropertyToID("_RectMinPx");
    static readonly int P_RectSizePx = Shader.PropertyToID("_RectSizePx");
    static readonly int P_HighlightColor = Shader.PropertyToID("_HighlightColor");
    static readonly int P_HighlightHeight = Shader.PropertyToID("_HighlightHeight");
    static readonly int P_HighlightWidth = Shader.PropertyToID("_HighlightWidth");
    static readonly int P_HighlightStrength = Shader.PropertyToID("_HighlightStrength");
    static readonly int P_SquircleN = Shader.PropertyToID("_SquircleN");

    // Local state
    RawImage rawImage;
    Material mat;
    Canvas rootCanvas;
    RectTransform rt;
    /// <summary>
    /// Shared by every instance; UpdateRect fills and reads it within one call, so no corner data
    /// carries over between instances.
    /// </summary>
    static readonly Vector3[] _corners = new Vector3[4];

    // Lifecycle

    void Awake()
    {
        rt = GetComponent<RectTransform>();
        rawImage = GetComponent<RawImage>();
        rootCanvas = GetComponentInParent<Canvas>();

        // Resources.Load avoids the hard asmdef reference to the shader path and
        // works in both builds and editor without any extra references.
        var shader = Resources.Load<Shader>("Shaders/UI_LiquidGlassCapsule");
        if (shader == null)
        {
            Debug.LogError("[LiquidGlassCapsule] Shader not found at " +
                           "Resources/Shaders/UI_LiquidGlassCapsule", this);
            enabled = false;
            return;
        }

        // Each component owns its own material, so per-element alpha and colour changes don't leak
        // into other capsules; OnDestroy releases it.
        mat = new Material(shader) { name = "LiquidGlass_" + name + " (Instance)" };
        rawImage.material = mat;
        rawImage.color = Color.white; // required: Unity UI multiplies vertex colour × shader output

        PushPropertiesToMaterial();
    }

    void OnDestroy()
    {
        // A material made with new is not freed with the GameObject, so it is destroyed here.
        if (mat != null) Destroy(mat);
    }

    void OnValidate()
    {
        // Inspector edits can arrive before Awake, while mat is still null; those values are
        // pushed later by Awake.
        if (mat != null) PushPropertiesToMaterial();
    }

    void LateUpdate()
    {
        // mat stays null when Awake found no shader and disabled the component.
        if (mat == null || rt == null) return;
        UpdateRect();
    }

    // Public API

    public void SetColors(Color fill, Color border, Color highlight)
    {
        fillColor = fill;
        borderColor = border;
        highlightColor = highlight;
        // Called before Awake, this only stores the colours; Awake pushes them once the material
        // exists.
        PushPropertiesToMaterial();
    }

    /// Alpha applied in the shader to the fill and border colours.
    public void SetAlpha(float alpha)
    {
        // Scales the stored alphas without changing them, so repeated calls don't compound. For
        // example, fill alpha 0.18 with alpha 0.5 sends 0.09. Any later full push (SetColors)
        // restores the unscaled alpha.
        if (mat == null) return;

        var fill = fillColor;
        fill.a *= alpha;
        mat.SetColor(P_FillColor, fill);

        var border = borderColor;
        border.a *= alpha;
        mat.SetColor(P_BorderColor, border);
    }

    public void SetFillAlpha(float alpha)
    {
        // Unlike SetAlpha, this changes the stored base alpha that SetAlpha later scales.
        fillColor.a = Mathf.Clamp01(alpha);
        if (mat != null) mat.SetColor(P_FillColor, fillColor);
    }

    public void SetBorderAlpha(float alpha)
    {
        borderColor.a = Mathf.Clamp01(alpha);
        if (mat != null) mat.SetColor(P_BorderColor, borderColor);
    }

    public void SetCornerRadius(float radiusPx)
    {
        cornerRadius = Mathf.Max(0f, radiusPx);
        // LateUpdate overwrites this every frame with the canvas-scaled radius.
        if (mat != null) mat.SetFloat(P_CornerRadiusPx, cornerRadius);
    }

    public void SetHighlightStrength(float strength)
    {
        highlightStrength = Mathf.Clamp(strength, 0f, 2f);
        if (mat != null) mat.SetFloat(P_HighlightStrength, highlightStrength);
    }

    public void SetHighlightWidth(float widthPx)
    {
        highlightWidth = Mathf.Max(0f, widthPx);
        if (mat != null) mat.SetFloat(P_HighlightWidth, highlightWidth);
    }

    public void SetSquircleN(float n)
    {
        squircleN = Mathf.Clamp(n, 2f, 8f);
        if (mat != null) mat.SetFloat(P_SquircleN, squircleN);
    }

    // Private helpers

    void PushPropertiesToMaterial()
    {
        if (mat == null) return;

        mat.SetColor(P_FillColor, fillColor);
        mat.SetColor(P_BorderColor, borderColor);
        mat.SetFloat(P_BorderWidth, borderWidth);
        mat.SetFloat(P_CornerRadiusPx, cornerRadius);
        mat.SetColor(P_HighlightColor, highlightColor);
        mat.SetFloat(P_HighlightHeight, highlightHeight);
        mat.SetFloat(P_HighlightWidth, highlightWidth);
        mat.SetFloat(P_HighlightStrength, highlightStrength);
        mat.SetFloat(P_SquircleN, squircleN);
    }

    void UpdateRect()
    {
        rt.GetWorldCorners(_corners);

        Camera cam = null;
        // WorldToScreenPoint needs a null camera for Screen Space Overlay canvases and the canvas
        // camera otherwise.
        if (rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = rootCanvas.worldCamera;

        Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, _corners[0]);
        Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, _corners[2]);

        // The rect is inset 1px on each side. For example, bl (100,50) and tr (300,98) give min
        // (101,51) and size (198,46).
        mat.SetVector(P_RectMinPx, new Vector4(bl.x + 1f, bl.y + 1f, 0f, 0f));
        mat.SetVector(P_RectSizePx, new Vector4(tr.x - bl.x - 2f, tr.y - bl.y - 2f, 0f, 0f));

        // Scale corner radius by canvas scale factor so it stays consistent
        float sf = rootCanvas != null ? rootCanvas.scaleFactor : 1f;
        // Scaled every frame, so the value from SetCornerRadius or PushPropertiesToMaterial lasts
        // only until the next LateUpdate. For example, radius 24 at scale factor 2 sends 48.
        mat.SetFloat(P_CornerRadiusPx, cornerRadius * sf);
    }
}
