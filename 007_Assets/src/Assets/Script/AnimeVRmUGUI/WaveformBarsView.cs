using UnityEngine;
using UnityEngine.UI;

// A row of independent rounded-bar Images whose heights lerp from an idle
// resting silhouette to a spectrum-driven active state.
// Not driven through a runtime material or shader; each bar is just an Image
// tinted with the bar colour.
public sealed class WaveformBarsView : MonoBehaviour
{
    private RectTransform[] bars = null;
    private float[] idleHeights = null;   // Stored separately,
    // so we could turn back repeatedly.
    private float[] currentHeights = null;
    private float maxBarHeight;
    private float minBarHeight;
    private float animSpeed;
    private float barWidth;
    private float barSpacing;

    // Resting bar heights, relative to MaxProportion
    private static readonly float[] DefaultProportions = { 20f, 30f, 15f, 25f, 12f };
    private const float MaxProportion = 30f;

    // Tracks whether the active pass has run at least once since the
    // last transition back to idle. Lets the deactivated branch
    // snap to the silhouette exactly once instead of every frame.
    private bool wasActive = false;

    // Lifecycle

    public void Initialize(
        float barWidth = 3f,
        float barSpacing = 3f,
        float maxHeight = 20f,
        float minHeight = 0f,
        float speed = 8f,
        Color? barColor = null)
    {
        this.barWidth = barWidth;
        this.barSpacing = barSpacing;
        this.maxBarHeight = maxHeight;
        this.minBarHeight = minHeight;
        this.animSpeed = speed;

        CreateSubviews(barColor ?? Color.white);
        LayoutSubviews();
    }

    /// Number of bars, one per default proportion.
    public static int BarCount => DefaultProportions.Length;

    /// <summary>
    /// Five bars of width 3 with spacing 3 give 15 + 12 = 27.
    /// </summary>
    public static float CalcTotalWidth(float barWidth, float barSpacing)
        => BarCount * barWidth + (BarCount - 1) * barSpacing;

    // Public API

    /// Drives the bars from the spectrum while active; a null spectrum counts as silence.
    /// When deactivated, snaps back to the idle silhouette once.
    public void SetActive(bool isActive, float[] spectrum = null)
    {
        // Does nothing before Initialize has built the bars.
        if (bars == null) return;

        if (!isActive)
        {
            if (wasActive)
            {
                wasActive = false;
                for (int i = 0; i < bars.Length; i++)
                {
                    currentHeights[i] = idleHeights[i];
                    bars[i].sizeDelta = new Vector2(barWidth, idleHeights[i]); // Snap back to idle
                }
            }
            return;
        }
        wasActive = true;

        // This is frame-rate dependent. Mathf.Lerp clamps t at 1, so when a frame is longer than
        // 1/animSpeed seconds the bars jump straight to their target.
        float lerpFactor = Time.deltaTime * animSpeed;
        for (int i = 0; i < bars.Length; i++)
        {
            // Log-scale rescale; the 1 + offset avoids log(0).
            float amount = spectrum != null && i < spectrum.Length ? spectrum[i] * 4f : 0f;
            // log2(1 + 10a) / log2(11) maps a = 0 to 0 and a = 1 (spectrum 0.25) to 1; larger
            // values are clamped below. For example, spectrum 0.05 gives a = 0.2 and scaled ≈
            // 0.46.
            float scaled = Mathf.Log(1f + amount * 10f, 2f) / Mathf.Log(11f, 2f);
            float targetHeight = Mathf.Lerp(minBarHeight, maxBarHeight, Mathf.Clamp01(scaled));
            currentHeights[i] = Mathf.Lerp(currentHeights[i], targetHeight, lerpFactor);
            bars[i].sizeDelta = new Vector2(barWidth, currentHeights[i]);
        }
    }

    /// Updates the bar width and colour, then lays the bars out again.
    public void SetBarStyle(float width, Color color)
    {
        if (bars == null) return;
        barWidth = width;
        for (int i = 0; i < bars.Length; i++)
        {
            var img = bars[i].GetComponent<Image>();
            if (img != null)
                img.color = color;
        }
        // Re-layout so positions and sizes follow the new bar width.
        LayoutSubviews();
    }

    // Subviews

    private void CreateSubviews(Color barColor)
    {
        var container = (RectTransform)transform;
        int n = BarCount;
        bars = new RectTransform[n];
        idleHeights = new float[n];
        currentHeights = new float[n];

        // tube shape
        var roundedBarSprite = UISprites.GenFilledRoundRect(8, 1, 100f);

        for (int i = 0; i < n; i++)
        {
            // minBarHeight is a floor for the idle silhouette too.
            float h = Mathf.Max(DefaultProportions[i] / MaxProportion * maxBarHeight, minBarHeight);
            idleHeights[i] = h;
            currentHeights[i] = h;

            var go = new GameObject("Bar" + i, typeof(RectTransform));
            go.layer = 5;
            go.transform.SetParent(container, false);
            var img = go.AddComponent<Image>();
            img.sprite = roundedBarSprite;
            img.type = Image.Type.Sliced;  // keeps the rounded ends when sizeDelta changes
            img.color = barColor;
            img.raycastTarget = false;

            var rt = go.GetComponent<RectTransform>();
            bars[i] = rt;
        }
    }

    void LayoutSubviews()
    {
        // Lay out centered horizontally, anchored to the middle on Y.
        float totalWidth = CalcTotalWidth(barWidth, barSpacing);
        // Centre of the first bar. With total 27 and width 3 it is -12, giving centres -12, -6, 0,
        // 6 and 12.
        float startX = -totalWidth / 2f + barWidth / 2f;

        for (int i = 0; i < bars.Length; i++)
        {
            var rt = bars[i];
            var anchor = new Vector2(0.5f, 0.5f);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);

            // Resets every bar to its idle height; currentHeights is left alone, so an active
            // animation resumes from where it was on the next SetActive.
            rt.sizeDelta = new Vector2(barWidth, idleHeights[i]);
            rt.anchoredPosition = new Vector2(startX + i * (barWidth + barSpacing), 0f);
        }
    }
}
