using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

using static AnimationUtil;

public sealed class CornerResizeOverlay : MonoBehaviour
{
	public Image[] corners;

	// ===========================================
	// corner indicators
	// ===========================================

	private const int NUM_CORNERS = 4;
	private const int ARC_TEX_SIZE = 128;
	private const float ARC_RADIUS = 52f;
	private const float ARC_STROKE_WIDTH = 8f;
	private const float ARC_ANGLE_DEG = 90f;
	private const float ARC_DISPLAY_SIZE = 48f;

	private static readonly int ProgressID = Shader.PropertyToID("_Progress");

	private UnityEngine.UI.CanvasScaler scaler;
	private CanvasGroup canvasGroup;
	private RectTransform root;

	// current per-corner alpha and a reusable buffer for the root's corners
	private readonly float[] cornerAlpha = new float[NUM_CORNERS];
	private readonly Vector3[] rootCorners = new Vector3[4];

	private int externalHover = -1;
	private bool compactMode = true;
	private bool resizeAllowed = true;

	private const float OUTER_ZONE_SIZE = 120f;
	private const float INNER_ZONE_SIZE = 50f;
	private const float ANIM_SPEED = 2f;
	private const float CORNER_ALPHA_DEFAULT = 0.4f;
	private const float CORNER_ALPHA_ACTIVE = 1f;
	private bool externalResizing;
	private const float ALPHA_FADE_DURATION = 0.4f;
	private float alphaTransitionElapsed = ALPHA_FADE_DURATION;
	private float alphaStart;
	private float alphaPrevTarget;

	private void Awake()
	{
		root = GetComponent<RectTransform>();
		scaler = GetComponentInParent<CanvasScaler>();
		canvasGroup = GetComponent<CanvasGroup>();
		// The overlay starts hidden and LateUpdate fades it in. The scaler found in a parent must
		// exist here.
		canvasGroup.alpha = 0f;

		// DPI is scaled against 96, so 144 dpi gives 1.5. Screen.dpi is 0 when unknown, and the
		// factor then falls back to 1.
		float dpiScale = Screen.dpi > 0f ? Screen.dpi / 96f : 1f;
		scaler.scaleFactor = dpiScale;

		for (int i = 0; i < NUM_CORNERS; i++)
		{
			cornerAlpha[i] = CORNER_ALPHA_DEFAULT;
			SetCornerAlpha(i, CORNER_ALPHA_DEFAULT);
		}
	}

	public void UpdateView(int hoveredCorner, bool isResizing = false, bool isCompact = true, bool allowResize = true)
	{
		externalHover = hoveredCorner;
		externalResizing = isResizing;
		compactMode = isCompact;
		resizeAllowed = allowResize;
	}

	private void LateUpdate()
	{
		// scaleFactor maps canvas pixels to screen pixels
		// -- conversely, canvas pixels = screen pixels / scaleFactor
		float scaleFactor = scaler != null ? scaler.scaleFactor : 1f;
		// The zone is 50 canvas units; at scale 1.5 it covers 75 screen pixels.
		float innerZone = INNER_ZONE_SIZE * scaleFactor;

		// mouse position in screen pixel coordinates
		float mouseX = Input.mousePosition.x;
		float mouseY = Input.mousePosition.y;

		// root in screen pixel coordinates
		root.GetWorldCorners(rootCorners);
		// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0 and 2
		// give the min and max edges.
		float rootLeft = rootCorners[0].x;
		float rootBottom = rootCorners[0].y;
		float rootRight = rootCorners[2].x;
		float rootTop = rootCorners[2].y;

		// is the mouse anywhere inside root
		bool mouseOverRoot = mouseX >= rootLeft && mouseX <= rootRight && mouseY >= rootBottom && mouseY <= rootTop;

		// -- visible only in compact mode while resizing is allowed or in progress
		float targetAlpha = (compactMode && (resizeAllowed || externalResizing)) ? 1f : 0f;
		// A fade restarts only when the target changes. It starts from the current alpha, so
		// reversing mid-fade causes no jump.
		if (!Mathf.Approximately(targetAlpha, alphaPrevTarget))
		{
			alphaStart = canvasGroup.alpha;
			alphaTransitionElapsed = 0f;
			alphaPrevTarget = targetAlpha;
		}
		alphaTransitionElapsed += Time.deltaTime;
		float alphaProgress = Mathf.Clamp01(alphaTransitionElapsed / ALPHA_FADE_DURATION);
		// alphaTransitionElapsed starts at the full duration, so progress is already 1 until a
		// target change occurs.
		canvasGroup.alpha = Mathf.SmoothStep(alphaStart, targetAlpha, alphaProgress);

		// interpolation weight
		float interpolationFactor = GetInterpolationFactor(ANIM_SPEED * 6);

		// per-corner hover
		// -- corners 0 and 2 are on the left, corners 0 and 1 are at the top
		int hovered = -1;
		if (mouseOverRoot)
		{
			float minDistSqr = float.MaxValue;

			for (int i = 0; i < NUM_CORNERS; i++)
			{
				// Index mapping is 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right. The
				// corners array must follow this order and hold at least four non-null images.
				bool cornerIsLeft = i == 0 || i == 2;
				bool cornerIsTop = i == 0 || i == 1;

				// corner position in screen pixel coordinates
				float cornerX = cornerIsLeft ? rootLeft : rootRight;
				float cornerY = cornerIsTop ? rootTop : rootBottom;

				// is the mouse within the inner zone of this corner
				float dx = Mathf.Abs(mouseX - cornerX);
				float dy = Mathf.Abs(mouseY - cornerY);
				// The zone test is a square. When the zones of a small root overlap, the nearest
				// corner by distance wins.
				bool inZone = dx < innerZone && dy < innerZone;

				// if so, is this corner the nearest
				if (inZone)
				{
					float distSqr = dx * dx + dy * dy;
					if (distSqr < minDistSqr)
					{
						minDistSqr = distSqr;
						hovered = i;
					}
				}
			}
		}

		// -- external window hover takes priority
		if (externalHover >= 0)
		{
			// A value of -1 means no external hover. Any other index overrides local hover, even
			// when the mouse is outside the root.
			hovered = externalHover;
		}

		// per-corner alpha
		for (int i = 0; i < NUM_CORNERS; i++)
		{
			// final alpha for this corner
			float target = (i == hovered) ? CORNER_ALPHA_ACTIVE : CORNER_ALPHA_DEFAULT;
			// Each corner eases toward 1 when hovered and 0.4 otherwise, by the shared factor
			// every frame.
			cornerAlpha[i] = math.lerp(cornerAlpha[i], target, interpolationFactor);
			SetCornerAlpha(i, cornerAlpha[i]);
		}
	}

	// -- sets alpha on a corner image without touching position or rotation
	private void SetCornerAlpha(int index, float alpha)
	{
		Color c = corners[index].color;
		c.a = alpha;
		corners[index].color = c;
	}
}
