using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bottom-right expand/shrink control overlay for the PiP window.
///
/// Builds its own screen-space overlay Canvas as a child of this
/// GameObject, holding a single circular button whose glyph reflects
/// the current maximized state.
/// </summary>
public class WindowControlsOverlayView : MonoBehaviour
{
    // Sort above any 3D renderers.
    private const int CanvasSortOrder = 300;

    /// <summary>
    /// Canvas units, multiplied by scaler.scaleFactor. At 144 dpi, 36 becomes 54 px and the 16
    /// margin becomes 24 px.
    /// </summary>
    private const float ExpandBtnSize = 36f;
    private const float ExpandBtnMargin = 16f;
    private const float ExpandBtnGlyphSize = 14f;

    private CanvasScaler scaler; // Read in LayoutSubviews.
    private RectTransform rootRT;
    private RectTransform expandRT;
    private RawImage expandGlyph;
    private bool initialized; // Read in Initialize (single-shot bootstrap).
    private bool maximizedState; // Tracks last SetMaximizedState call for glyph continuity.
    /// <summary>
    /// Static, so one sprite is generated lazily and shared by every instance.
    /// </summary>
    private static Sprite _circleSprite;

    private static Color ExpandBtnNormal => UIColors.PiPBtnNormal;
    private static Color ExpandBtnHover => UIColors.PiPBtnHover;
    private static Sprite CircleSprite
    {
        get
        {
            // 36x36 matches ExpandBtnSize.
            if (_circleSprite == null) _circleSprite = UISprites.GenPill(36, 36);
            return _circleSprite;
        }
    }

    /// <summary>Update the button glyph to reflect the current PiP window
    /// state. maximized=true shows the shrink glyph (the next click will
    /// shrink back); maximized=false shows the expand glyph (the next
    /// click will grow). Callable before Initialize —
    /// the glyph is read at construction time too.</summary>
    public void SetMaximizedState(bool maximized)
    {
        // Stored even before Initialize, so CreateExpandToggle picks up the right glyph.
        this.maximizedState = maximized;
        if (expandGlyph != null) expandGlyph.texture = GlyphFor(maximized);
    }

    /// <summary>Build the sub-views and lay them out. Idempotent — guarded
    /// against re-entry by the initialized flag so a second call
    /// doesn't double-construct.
    /// </summary>
    public void Initialize(System.Action onMaximizeToggle)
    {
        // On a second call, the passed onMaximizeToggle is ignored.
        if (initialized) return;
        initialized = true;

        CreateCanvas();
        this.expandRT = CreateExpandToggle(onMaximizeToggle);

        LayoutSubviews();
    }

    // Overlay canvas as a child of this GameObject; creates an
    // EventSystem if the scene has none.
    private void CreateCanvas()
    {
        var canvasGo = new GameObject("WindowControlsCanvas");
        canvasGo.transform.SetParent(this.transform, false);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = CanvasSortOrder;
        this.scaler = canvasGo.AddComponent<CanvasScaler>();
        canvasGo.AddComponent<GraphicRaycaster>();
        // Button clicks need an EventSystem; one is only created when the scene has none.
        if (UnityEngine.EventSystems.EventSystem.current == null)
        {
            var esGo = new GameObject("EventSystem");
            esGo.AddComponent<UnityEngine.EventSystems.EventSystem>();
            esGo.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        }
        this.rootRT = canvasGo.GetComponent<RectTransform>();
    }

    private RectTransform CreateExpandToggle(System.Action onClick)
    {
        var rt = rootRT.AddChild("ExpandToggle");
        rt.sizeDelta = new Vector2(ExpandBtnSize, ExpandBtnSize);
        var btnBg = rt.gameObject.AddComponent<Image>();
        btnBg.sprite = CircleSprite;
        btnBg.color = ExpandBtnNormal;
        btnBg.raycastTarget = true;
        var btn = rt.gameObject.AddComponent<Button>();
        btn.targetGraphic = btnBg;
        // No built-in transition; hover colour is set by the UIHoverHandler below.
        btn.transition = Selectable.Transition.None;
        // A null callback is tolerated.
        btn.onClick.AddListener(() => onClick?.Invoke());

        // Glyph child (RawImage), centred inside the circle button.
        // maximizedState selects expand vs shrink variant — see
        // SetMaximizedState above for the current/target convention.
        var glyphRT = rt.AddChild("Glyph");
        glyphRT.anchorMin = glyphRT.anchorMax = glyphRT.pivot = new Vector2(0.5f, 0.5f);
        glyphRT.anchoredPosition = Vector2.zero;
        glyphRT.sizeDelta = new Vector2(ExpandBtnGlyphSize, ExpandBtnGlyphSize);
        var glyph = glyphRT.gameObject.AddComponent<RawImage>();
        glyph.texture = GlyphFor(maximizedState);
        // Keeps clicks on the glyph going to the button's circle Image.
        glyph.raycastTarget = false;
        this.expandGlyph = glyph;

        UIHoverHandler h = rt.gameObject.AddComponent<UIHoverHandler>();
        h.onEnter = () => { btnBg.color = ExpandBtnHover; WindowsAPI.SetHandCursor(); };
        h.onExit  = () => { btnBg.color = ExpandBtnNormal; WindowsAPI.SetArrowCursor(); };

        return rt;
    }

    private static Texture2D GlyphFor(bool maximized)
    {
        return maximized ? UIImages.ShrinkIcon : UIImages.ExpandIcon;
    }

    // Scales the canvas to the screen DPI and anchors the expand
    // button to the bottom-right corner.
    private void LayoutSubviews()
    {
        // Screen.dpi is 0 when unknown, giving scale 1. 96 is the baseline, so 144 dpi gives 1.5.
        float dpScale = Screen.dpi > 0 ? Screen.dpi / 96f : 1f;
        scaler.scaleFactor = dpScale;
        expandRT.anchorMin = new Vector2(1f, 0f);
        expandRT.anchorMax = new Vector2(1f, 0f);
        expandRT.pivot = new Vector2(1f, 0f);
        // Bottom-right anchor and pivot, so (-16, 16) insets the button from that corner.
        expandRT.anchoredPosition = new Vector2(-ExpandBtnMargin, ExpandBtnMargin);
        // Runs only from Initialize, so a later DPI change doesn't rescale the canvas.
        expandRT.sizeDelta = new Vector2(ExpandBtnSize, ExpandBtnSize);
    }
}
