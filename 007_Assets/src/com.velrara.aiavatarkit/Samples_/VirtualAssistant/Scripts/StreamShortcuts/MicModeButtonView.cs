using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Circular corner mic-mode button toggling the microphone between always-on
/// and push-to-talk. Drawn on its own ScreenSpace-Overlay Canvas so it does
/// not depend on any other UI Canvas being present.
///
/// The glyph shows the microphone while on; when switched off it cross-fades
/// to a microphone with a diagonal slash. A wider capsule around the slash is
/// written into a stencil bit, and the glyph is drawn only where that bit is
/// not set, so a gap is cut out of the microphone around the slash.
/// </summary>
public class MicModeButtonView : MonoBehaviour
{
	const int CanvasSortOrder = 310;

	const float BtnSize = 36f;
	const float Margin = 16f;

	static Color BtnNormal => UIColors.PiPBtnNormal;
	static Color BtnHover => UIColors.PiPBtnHover;
	static Color BtnOn => UIColors.ToggleOn;

	const float GlyphSize = 18f;
	const float SlashLength = 21.6f;
	const float SlashThickness = 2.25f;
	const float CutoutRatio = 3f;
	const float CrossAnimSeconds = 0.18f;

	CanvasScaler scaler;
	RectTransform rootRT;
	RectTransform btnRT;
	Image btnBg;
	RawImage glyph;
	RectTransform stickRT, cutRT, clearRT;
	Image stick, cut, clear;

	bool initialized;
	bool hovered;
	bool dockedPlacement;
	float cross;

	/// <summary>
	/// Stencil bit used by the slash cutout: the cutout capsule writes it,
	/// the glyph skips pixels where it is set, and the clear capsule resets it.
	/// </summary>
	const int StencilBit = 128;
	static Sprite _circle;
	static Sprite Circle => _circle != null ? _circle : (_circle = UISprites.GenPill(36, 36));

	const int CapsuleTexW = 64, CapsuleTexH = 16;
	static Sprite _capsule;
	static Sprite Capsule => _capsule != null ? _capsule : (_capsule = GenSlicedCapsule());

	public void Initialize(Action onClick)
	{
		if (initialized) return;
		initialized = true;
		CreateCanvas();
		CreateButton(onClick);
		// Start at the target so the first frame shows no cross-fade.
		cross = micOn ? 0f : 1f;
		ApplyVisualState();
		ApplyCross();
		Layout();
	}

	/// <summary>Reflect the mic-on/off state.</summary>
	public void SetMicOn(bool on)
	{
		if (micOn == on) return;
		micOn = on;
		ApplyVisualState();
	}

	/// <summary>Docked mode: anchor bottom-left; otherwise bottom-center.</summary>
	public void SetDockedPlacement(bool docked)
	{
		// Before Initialize the value is still stored; Layout returns early until the button
		// exists and Initialize applies it.
		if (dockedPlacement == docked && initialized) return;
		dockedPlacement = docked;
		Layout();
	}

	bool micOn = true;

	void Update()
	{
		if (!initialized) return;
		float target = micOn ? 0f : 1f;
		if (Mathf.Approximately(cross, target)) return;
		// Step size makes a full 0-to-1 transition take CrossAnimSeconds of real time whatever
		// Time.timeScale is; at 60 fps that is about 0.093 per frame, roughly 11 frames.
		cross = Mathf.MoveTowards(cross, target, Time.unscaledDeltaTime / CrossAnimSeconds);
		ApplyCross();
	}

	void CreateCanvas()
	{
		var canvasGo = new GameObject("MicModeCanvas");
		canvasGo.transform.SetParent(transform, false);
		var canvas = canvasGo.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = CanvasSortOrder;
		scaler = canvasGo.AddComponent<CanvasScaler>();
		canvasGo.AddComponent<GraphicRaycaster>();

		// Without an EventSystem the raycaster delivers no clicks or hovers; one is created only
		// if none exists.
		if (EventSystem.current == null)
		{
			var esGo = new GameObject("EventSystem");
			esGo.AddComponent<EventSystem>();
			esGo.AddComponent<StandaloneInputModule>();
		}

		rootRT = canvasGo.GetComponent<RectTransform>();
	}

	void CreateButton(Action onClick)
	{
		btnRT = rootRT.AddChild("MicModeButton");
		btnRT.sizeDelta = new Vector2(BtnSize, BtnSize);

		btnBg = btnRT.gameObject.AddComponent<Image>();
		btnBg.sprite = Circle;
		btnBg.color = BtnNormal;
		btnBg.raycastTarget = true;

		var button = btnRT.gameObject.AddComponent<Button>();
		button.targetGraphic = btnBg;
		// No built-in transition; all tinting comes from ApplyVisualState.
		button.transition = Selectable.Transition.None;
		button.onClick.AddListener(() => onClick?.Invoke());

		// Cutout capsule: writes the stencil bit without drawing any color,
		// drawn before the glyph so the glyph can skip those pixels.
		var (cutR, cutI) = CreateCapsule("CutoutWrite", StencilMaterial(CompareFunction.Always, StencilOp.Replace, 0, true));
		cutRT = cutR;
		cut = cutI;

		// Glyph white on dark off; dark navy on green on (high contrast).
		var glyphRT = btnRT.AddChild("Glyph");
		glyphRT.anchorMin = glyphRT.anchorMax = glyphRT.pivot = new Vector2(0.5f, 0.5f);
		glyphRT.anchoredPosition = Vector2.zero;
		glyphRT.sizeDelta = new Vector2(GlyphSize, GlyphSize);

		glyph = glyphRT.gameObject.AddComponent<RawImage>();
		glyph.texture = UIImages.IconMicrophone;
		glyph.raycastTarget = false;
		// ColorMask 15 writes all RGBA channels; NotEqual against the bit skips exactly the pixels
		// the cutout marked.
		glyph.material = StencilMaterial(CompareFunction.NotEqual, StencilOp.Keep, 15, false);

		(stickRT, stick) = CreateCapsule("Stick", null);
		(clearRT, clear) = CreateCapsule("CutoutClear", StencilMaterial(CompareFunction.Always, StencilOp.Zero, 0, true));

		var hoverHandler = btnRT.gameObject.AddComponent<UIHoverHandler>();
		hoverHandler.onEnter = () => { hovered = true; ApplyVisualState(); WindowsAPI.SetHandCursor(); };
		hoverHandler.onExit = () => { hovered = false; ApplyVisualState(); WindowsAPI.SetArrowCursor(); };
	}

	/// <summary>Capsule visual child (sliced sprite), parented under the button,
	/// pivoted at its left end and rotated -45°. Returns (rectTransform, image)
	/// of the child.</summary>
	(RectTransform rt, Image img) CreateCapsule(string name, Material material)
	{
		var rt = btnRT.AddChild(name);
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
		rt.pivot = new Vector2(0f, 0.5f);
		rt.localRotation = Quaternion.Euler(0f, 0f, -45f);
		var img = rt.gameObject.AddComponent<Image>();
		img.sprite = Capsule;
		img.type = Image.Type.Sliced;
		img.raycastTarget = false;
		if (material != null) img.material = material;
		return (rt, img);
	}

	/// <summary>Button tint and glyph colors: white on dark off, dark navy on green on.</summary>
	void ApplyVisualState()
	{
		if (btnBg == null) return;
		// While the mic is on, hover does not change the tint.
		btnBg.color = micOn ? BtnOn : (hovered ? BtnHover : BtnNormal);
		if (glyph != null)
			glyph.color = micOn ? UIColors.DarkText : UIColors.IconColor;
		if (stick != null)
			stick.color = UIColors.IconColor;
	}

	void ApplyCross()
	{
		if (stickRT == null) return;
		// Mic-only while fully on (no zero-size-capsule artifact).
		bool crossActive = cross > 0.001f;
		bool n;
		(cut.enabled, clear.enabled, n) = (crossActive, crossActive, crossActive);
		stick.enabled = n;
		if (!crossActive) return;

		// Length grows with cross; the cutout is the stick padded on all sides.
		float thickness = SlashThickness, cutThick = thickness * CutoutRatio;
		// Quadratic ease-out so the slash grows fast and settles, e.g. cross 0.5 gives ease 0.75.
		float ease = 1f - (1f - cross) * (1f - cross);
		var dirSigned = new Vector2(Mathf.Cos(-Mathf.PI * 0.25f), Mathf.Sin(-Mathf.PI * 0.25f));
		// The capsules are pivoted at their left end, so start half a slash length back along the
		// -45° direction to centre the slash on the button, about (-7.64, 7.64).
		var startPos = -dirSigned * (SlashLength * 0.5f);
		// At cross near 0 the length equals the thickness, so the stick starts as a round dot and
		// grows to 21.6.
		float length = Mathf.Lerp(thickness, SlashLength, ease);
		PlaceCapsule(stickRT, stick, startPos, length, thickness);
		// With ratio 3, cutThick is 6.75 and the pad is 2.25, so extending both ends by the pad
		// gives the same 2.25 margin along the length as across it.
		float cutHalfPad = (cutThick - thickness) * 0.5f;
		PlaceCapsule(cutRT, cut, startPos - dirSigned * cutHalfPad, length + cutHalfPad * 2f, cutThick);
		// The clear capsule must cover exactly the cutout area so every bit the cutout set is
		// reset.
		PlaceCapsule(clearRT, clear, startPos - dirSigned * cutHalfPad, length + cutHalfPad * 2f, cutThick);
		// Stick fades in with cross.
		var stickColor = stick.color;
		// Alpha reaches full at cross 0.25, well before the slash reaches full length.
		stickColor.a = Mathf.Clamp01(cross * 4f);
		stick.color = stickColor;
	}

	static void PlaceCapsule(RectTransform rt, Image img, Vector2 start, float length, float thickness)
	{
		rt.anchoredPosition = start;
		// Never narrower than the thickness, or the two sliced caps would overlap.
		rt.sizeDelta = new Vector2(Mathf.Max(length, thickness), thickness);
		// Scale the sliced caps so the sprite radius matches half the thickness.
		img.pixelsPerUnitMultiplier = (CapsuleTexH * 0.5f) / (thickness * 0.5f);
	}

	/// <summary>Stencil-capable UI material using <see cref="StencilBit"/> as
	/// reference, read and write mask.</summary>
	static Material StencilMaterial(CompareFunction comp, StencilOp op, int colorMask, bool alphaClip)
	{
		var m = new Material(Canvas.GetDefaultCanvasMaterial());
		m.SetFloat("_Stencil", StencilBit);
		m.SetFloat("_StencilComp", (float)comp);
		m.SetFloat("_StencilOp", (float)op);
		m.SetFloat("_StencilReadMask", StencilBit);
		m.SetFloat("_StencilWriteMask", StencilBit);
		m.SetFloat("_ColorMask", colorMask);
		if (alphaClip) m.EnableKeyword("UNITY_UI_ALPHACLIP"); // alpha-cut capsule AA edge surviving the stencil test
		return m;
	}

	/// <summary>Capsule sprite: white texture with an anti-aliased capsule
	/// alpha, 9-slice border on the left and right equal to the capsule radius
	/// so the rounded caps keep their shape while the body stretches.
	/// Lives for the process (static).</summary>
	static Sprite GenSlicedCapsule()
	{
		var tex = new Texture2D(CapsuleTexW, CapsuleTexH, TextureFormat.RGBA32, false, true);
		var pixels = new Color32[CapsuleTexW * CapsuleTexH];
		float radius = CapsuleTexH * 0.5f;
		for (int y = 0; y < CapsuleTexH; y++)
		{
			for (int x = 0; x < CapsuleTexW; x++)
			{
				float px = x + 0.5f;
				float closestX = Mathf.Clamp(px, radius, CapsuleTexW - radius);
				// Signed distance to the capsule's centre segment, negative inside.
				float dist = Vector2.Distance(new Vector2(px, y + 0.5f), new Vector2(closestX, radius)) - radius;
				// About a one-pixel alpha ramp centred on the edge: full alpha at 0.5 inside, zero
				// at 0.5 outside.
				byte alpha = (byte)(255 * Mathf.Clamp01(0.5f - dist));
				pixels[y * CapsuleTexW + x] = new Color32(255, 255, 255, alpha);
			}
		}
		tex.SetPixels32(pixels);
		tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		tex.filterMode = FilterMode.Bilinear;
		tex.wrapMode = TextureWrapMode.Clamp;

		return Sprite.Create(tex,
			new Rect(0, 0, CapsuleTexW, CapsuleTexH),
			new Vector2(0.5f, 0.5f),
			100f, 0, SpriteMeshType.FullRect,
			new Vector4(radius, 0f, radius, 0f));
	}

	void Layout()
	{
		if (btnRT == null) return;
		// Uniform physical size regardless of screen DPI.
		scaler.scaleFactor = Screen.dpi > 0 ? Screen.dpi / 96f : 1f;
		// Docked = bottom-left; undocked = bottom-center.
		if (dockedPlacement)
		{
			btnRT.anchorMin = btnRT.anchorMax = btnRT.pivot = new Vector2(0f, 0f);
			btnRT.anchoredPosition = new Vector2(Margin, Margin);
		}
		else
		{
			btnRT.anchorMin = btnRT.anchorMax = btnRT.pivot = new Vector2(0.5f, 0f);
			btnRT.anchoredPosition = new Vector2(0f, Margin);
		}
		btnRT.sizeDelta = new Vector2(BtnSize, BtnSize);
	}

	void OnRectTransformDimensionsChange()
	{
		// Resizes re-run Layout, which also re-reads the DPI.
		if (initialized) Layout();
	}
}
