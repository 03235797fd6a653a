using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Programmatic-UI helpers that wrap the repeated hierarchy setup of code-built panels.
/// </summary>
public static class TransformUIExtensions
{
    /// <summary>Create a RectTransform child (name + RectTransform + parent, nothing else).</summary>
    public static RectTransform AddChild(this Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // With worldPositionStays false, the child takes local defaults under the parent instead
        // of keeping a world-space pose, which would be distorted under a scaled canvas.
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    /// <summary>
    /// A non-layout highlight/border child: explicitly ignoreLayout so sibling layout
    /// groups never push it, with a fixed center-anchored size.
    /// </summary>
    public static RectTransform AddFloatingChild(this RectTransform parent, string name, float w, float h)
    {
        var rt = parent.AddChild(name);
        // Without ignoreLayout, a parent layout group would drive this child's size and position.
        rt.WithLayoutElement().ignoreLayout = true;
        var center = new Vector2(0.5f, 0.5f);
        // With both anchors at the center, sizeDelta equals the real size w×h, and
        // anchoredPosition offsets from the parent's center.
        rt.anchorMax = center;
        rt.anchorMin = center;
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>A fixed-height empty spacer child (LayoutElement with only preferredHeight set).</summary>
    public static RectTransform AddSpacer(this Transform parent, string name, float height)
    {
        var rt = parent.AddChild(name);
        // Only preferredHeight is set, with no flexible height, so the spacer does not absorb
        // extra space.
        rt.WithLayoutElement().preferredHeight = height;
        return rt;
    }
}

public static class RectTransformLayoutExtensions
{
    /// <summary>
    /// Manual hit rect for buttons whose screen rect must be computed explicitly,
    /// scaled by the given DPI factor.
    /// </summary>
    public static Rect HitRect(this RectTransform rt, float dpiScale)
    {
        var pos = rt.anchoredPosition;
        var size = rt.sizeDelta;
        var pivot = rt.pivot;
        // The y axis is negated because anchoredPosition grows upward while the returned rect
        // grows downward. sizeDelta is the real size only when the anchors coincide. Example: pos
        // (10,-20), size (100,40), pivot (0.5,0.5) gives tl (-40,0), and at scale 2 the rect is
        // (-80,0,200,80).
        float tlX = pos.x - pivot.x * size.x;
        float tlY = -pos.y - (1f - pivot.y) * size.y;
        return new Rect(tlX * dpiScale, tlY * dpiScale, size.x * dpiScale, size.y * dpiScale);
    }

    /// <summary>Stretch a rect to fill its parent (offsets zeroed).</summary>
    public static RectTransform Stretched(this RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>Add a LayoutElement to the rect (bare, no sizing properties set).</summary>
    public static LayoutElement WithLayoutElement(this RectTransform rt)
    {
        // A new component is always added, and any existing LayoutElement is never reused.
        return rt.gameObject.AddComponent<LayoutElement>();
    }

    public static LayoutElement WithLayoutElement(this Component c)
    {
        // The cast throws InvalidCastException when the component sits on a plain Transform.
        return ((RectTransform)c.transform).WithLayoutElement();
    }

    /// <summary>
    /// Standard vertical layout group: expand-width+forceExpand, control width+height,
    /// height not forced-expand. Returns the group in case a caller needs to override
    /// further settings.
    /// </summary>
    public static VerticalLayoutGroup LayoutChildrenVertically(this RectTransform rt, RectOffset padding = null, float spacing = 0f)
    {
        var g = rt.gameObject.AddComponent<VerticalLayoutGroup>();
        // Null padding becomes a fresh zero RectOffset, so groups never share one padding object.
        g.padding = padding ?? new RectOffset();
        g.spacing = spacing;
        g.childControlWidth = true;
        g.childControlHeight = true;
        g.childForceExpandWidth = true;
        // Children keep their preferred heights instead of splitting the leftover vertical space.
        g.childForceExpandHeight = false;
        return g;
    }
}

public static class ImageExtensions
{
    /// <summary>
    /// Assigns the sprite and forces the Image to Type.Sliced.
    /// </summary>
    public static void SetSliced(this Image img, Sprite sp)
    {
        img.sprite = sp;
        img.type = Image.Type.Sliced;
    }
}

/// <summary>
/// Bare pointer-enter / pointer-exit callback holder.
/// </summary>
public class UIHoverHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action onEnter, onExit;
    /// <summary>
    /// With no callback assigned, the event is simply ignored.
    /// </summary>
    public void OnPointerEnter(PointerEventData e) { onEnter?.Invoke(); }
    public void OnPointerExit(PointerEventData e) { onExit?.Invoke(); }
}
