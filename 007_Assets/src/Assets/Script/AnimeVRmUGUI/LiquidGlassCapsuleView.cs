using UnityEngine;
using UnityEngine.UI;

// Single self-contained glass capsule component.
// Attach to an empty GameObject inside your UGUI hierarchy (no RawImage required —
// the component adds its own RawImage to the same GameObject).
// After `Initialize()` call, all visual parameter mutations (alpha, colour, radius, ...)
// forward to the `LiquidGlassCapsule`.
public sealed class LiquidGlassCapsuleView : MonoBehaviour
{
    /// <summary>
    /// Null until Initialize; before that the forwarding setters do nothing.
    /// </summary>
    LiquidGlassCapsule capsule;

    // Lifecycle

    /// <summary>
    /// Creates and stretches the glass, then applies the initial parameters; call once.
    /// </summary>
    public void Initialize(
        float cornerRadius = 24f,
        float fillAlpha = 0.18f,
        float borderAlpha = 0.22f,
        float highlightStrength = 1f)
    {
        CreateSubviews();
        LayoutSubviews();
        // These run after the capsule is added. On an active GameObject its Awake has already made
        // the material; otherwise they only store values that Awake pushes later.
        capsule.SetCornerRadius(cornerRadius);
        capsule.SetFillAlpha(fillAlpha);
        capsule.SetBorderAlpha(borderAlpha);
        capsule.SetHighlightStrength(highlightStrength);
    }

    // Public API 

    public void SetFillAlpha(float a) => capsule?.SetFillAlpha(a);
    public void SetBorderAlpha(float a) => capsule?.SetBorderAlpha(a);
    public void SetColors(Color fill, Color border, Color hl) => capsule?.SetColors(fill, border, hl);
    public void SetCornerRadius(float r) => capsule?.SetCornerRadius(r);
    public void SetHighlightStrength(float s) => capsule?.SetHighlightStrength(s);
    public void SetHighlightWidth(float w) => capsule?.SetHighlightWidth(w);
    public void SetSquircle(float n = 4.5f) => capsule?.SetSquircleN(n);

    // Subview creation 

    void CreateSubviews()
    {
        // Self image
        var img = gameObject.AddComponent<RawImage>();
        // Added before the capsule so its RequireComponent finds this RawImage rather than adding
        // one whose raycastTarget stays on.
        img.raycastTarget = false;
        capsule = gameObject.AddComponent<LiquidGlassCapsule>();
    }

    void LayoutSubviews()
    {
        ((RectTransform)transform).Stretched();
    }
}
