/*
 * Lets the user resize the native window by dragging its edges or corners, acting on the window
 * handle passed to Init through the WindowsAPI helper. The caller runs UpdateResize every frame.
 * When idle, it hit-tests the cursor against the window rect, or in corner-only mode against a UI
 * rect, then sets the cursor shape and HoveredCorner and starts a resize on a fresh left click
 * that is not over UI. While resizing, it rebuilds the rect from the cursor's offset since the
 * start, applies aspect and minimum-size rules, and stops on release. A true return tells the
 * caller not to drag the window.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class WindowResizeHandler : MonoBehaviour
{
    /// <summary>
    /// Width of the hit zone used instead of edgeZonePx when cornerOnly is set.
    /// </summary>
    private const int CornerZonePx = 40;

    public bool cornerOnly = false;

    public event Action OnResizeStart;
    /// <summary>
    /// Raised only when the client size can be read after release.
    /// </summary>
    public event Action<int, int> OnResizeEnd; // (width, height)

    /// <summary>
    /// A corner is one horizontal bit plus one vertical bit, for example Left|Top; a single bit is
    /// an edge.
    /// </summary>
    [Flags]
    enum ResizeDir
    {
        None   = 0,
        Left   = 1 << 0,
        Right  = 1 << 1,
        Top    = 1 << 2,
        Bottom = 1 << 3,
    }

    /// <summary>
    /// Both are width/height ratios, and a value of zero or less disables that bound; equal
    /// positive values make PerformResize keep a fixed ratio.
    /// </summary>
    public float minAspect;
    public float maxAspect;
    public int cornerRadius;
    public RectTransform cornersRoot;
    /// <summary>
    /// 0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight as mapped by DirToCorner, and -1 when no
    /// corner is hovered.
    /// </summary>
    public int HoveredCorner { get; private set; } = -1;
    public int edgeZonePx = 8;

    /// <summary>
    /// Reused by GetWorldCorners on every hit test, so no array is allocated per frame.
    /// </summary>
    private readonly Vector3[] cornersBuffer = new Vector3[4];
    private const int MinWindowSize = 200;

    IntPtr hwnd;
    bool isResizing;
    ResizeDir resizeDir;

    /// <summary>
    /// The start snapshot; PerformResize measures every frame from these values rather than from
    /// the last frame, so rounding errors do not add up.
    /// </summary>
    Vector2Int resizeStartCursorPx;
    RectInt resizeStartWindowRect;

    public bool IsResizing => isResizing;

    public void Init(IntPtr hwnd)
    {
        this.hwnd = hwnd;
    }

    public bool UpdateResize(bool allowDetection, bool isDragging)
    {
        if (hwnd == IntPtr.Zero)
            return false;

        // resize中
        if (isResizing)
        {
            // The cursor shape is set again every frame, so it stays a resize arrow even after it
            // leaves the hit zone.
            UpdateResizeCursor(resizeDir);

            // OS key state is polled here, so a release is caught even with the cursor outside the
            // window.
            if (!IsMouseButtonDown())
            {
                EndResize();
                return false; 
            }

            PerformResize();
            return true;   // ← Drag を止めるための返り値
        }

        // 通常時（ドラッグしてない＆UIじゃない）
        if (!isDragging && allowDetection)
        {
            var dir = GetResizeDirection();
            HoveredCorner = DirToCorner(dir);
            
            if (dir != ResizeDir.None)
            {
                UpdateResizeCursor(dir);

                // UI上のときは始めない（ドラッグするならこの条件）
                if (!(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()))
                {
                    // This needs both the OS key state and Unity's down-this-frame check, so a
                    // button already held when entering the zone does not start a resize.
                    if (IsMouseButtonDown() && Input.GetMouseButtonDown(0))
                        StartResize(dir);
                }

                // This returns true even over UI, so hovering a resizable zone always blocks
                // dragging.
                return true; // 今回見てる方向がresizableなら絶対ドラッグさせない
            }
        }
        else if (!allowDetection)
        {
            // When dragging with detection allowed, neither branch runs and HoveredCorner keeps
            // its last value.
            HoveredCorner = -1;
        }

        return false;
    }

    ResizeDir GetResizeDirection()
    {
        // マウス座標
        if (!WindowsAPI.TryGetCursorScreenPos(out var cursorScreenPos))
            return ResizeDir.None;

        // ウィンドウの矩形(スクリーン座標) 
        if (!WindowsAPI.TryGetWindowRect(hwnd, out var windowRect))
            return ResizeDir.None;

        // In corner-only mode the zone is CornerZonePx and a direction must have both axes.
        int edge = cornerOnly ? CornerZonePx : edgeZonePx; 

        // ★ cornersRoot からローカル矩形を計算して、ウィンドウ内にスナップ
        if (cornerOnly && cornersRoot != null)
        {
            // ワールドコーナー取得 (BottomLeft, TopLeft, TopRight, BottomRight)
            cornersRoot.GetWorldCorners(cornersBuffer);

            // 0: BottomLeft, 2: TopRight
            int minX = Mathf.RoundToInt(cornersBuffer[0].x);
            // World corners are treated as pixels from the window's bottom-left. Canvas y grows
            // upward while screen y grows downward, so topInset flips it: with a 600 px window and
            // maxY 560, the UI rect starts 40 px below the window top.
            int minY = Mathf.RoundToInt(cornersBuffer[0].y);
            int maxX = Mathf.RoundToInt(cornersBuffer[2].x);
            int maxY = Mathf.RoundToInt(cornersBuffer[2].y);

            int winH = windowRect.height;
            int winX = windowRect.x + minX;
            int topInset = winH - maxY;
            int width  = maxX - minX;
            int height = maxY - minY;

            // これで、ウィンドウ矩形と Canvas の UI 矩形が1:1で対応
            windowRect = new RectInt(winX, windowRect.y + topInset, width, height);
        }

        var dir = ResizeDir.None;

        // --- X方向（左・右）の判定 ---
        if (cursorScreenPos.x >= windowRect.x &&
            cursorScreenPos.x <  windowRect.x + edge)
        {
            dir |= ResizeDir.Left;
        }
        else if (cursorScreenPos.x >= windowRect.x + windowRect.width - edge &&
                 cursorScreenPos.x <= windowRect.x + windowRect.width)
        {
            dir |= ResizeDir.Right;
        }

        // --- Y方向（上・下）の判定 （※スクリーン座標は「上が小さくて下が大きい」）---
        if (cursorScreenPos.y >= windowRect.y &&
            cursorScreenPos.y <  windowRect.y + edge)
        {
            dir |= ResizeDir.Top;
        }
        else if (cursorScreenPos.y >= windowRect.y + windowRect.height - edge &&
                 cursorScreenPos.y <= windowRect.y + windowRect.height)
        {
            dir |= ResizeDir.Bottom;
        }

        if (cornerOnly)
        {
            bool hasX = (dir & (ResizeDir.Left | ResizeDir.Right)) != 0;
            bool hasY = (dir & (ResizeDir.Top  | ResizeDir.Bottom)) != 0;

            // An edge-only hit is dropped, so only the four corners count.
            if (!hasX || !hasY)
                dir = ResizeDir.None;
        }

        return dir;
    }

    void StartResize(ResizeDir dir)
    {
        // If either query fails, no resize starts and OnResizeStart is not raised.
        if (!WindowsAPI.TryGetCursorScreenPos(out resizeStartCursorPx))
            return;

        if (!WindowsAPI.TryGetWindowRect(hwnd, out resizeStartWindowRect))
            return;

        resizeDir  = dir;
        isResizing = true;
        OnResizeStart?.Invoke();
    }

    void PerformResize()
    {
        // まず、マウスの移動量 → 新しい矩形を作る
        if (!WindowsAPI.TryGetCursorScreenPos(out var currentCursor))
            return;

        var delta = currentCursor - resizeStartCursorPx;

        int newX = resizeStartWindowRect.x;
        int newY = resizeStartWindowRect.y;
        int newW = resizeStartWindowRect.width;
        int newH = resizeStartWindowRect.height;

        // --- 左右 ---
        if ((resizeDir & ResizeDir.Left) != 0)
        {
            // Moving x and width by the same amount keeps x+width fixed, so the right edge stays
            // put.
            newX += delta.x;
            newW -= delta.x;
        }
        if ((resizeDir & ResizeDir.Right) != 0)
        {
            newW += delta.x;
        }

        // --- 上下（Windows 座標系では delta.y が上で負）---
        if ((resizeDir & ResizeDir.Top) != 0)
        {
            newY += delta.y;
            newH -= delta.y;
        }
        if ((resizeDir & ResizeDir.Bottom) != 0)
        {
            newH += delta.y;
        }

        // --- cornerOnly のときは「対角ドラッグ＋固定アスペクト比」に矯正 ---
        if (cornerOnly && resizeStartWindowRect.width > 0 && resizeStartWindowRect.height > 0)
        {
            float aspect = (float)resizeStartWindowRect.width / resizeStartWindowRect.height; // 横/縦

            // マウスで指定された矩形に対して、アスペクトを合わせるため、
            // 「大きい方」の辺を基準に、小さい方をスケールさせる
            int wFromH = Mathf.RoundToInt(newH * aspect);

            if (wFromH <= newW)
            {
                // 横の方が大きくなろうとしているので、高さを横に合わせる
                newW = wFromH;
            }
            else
            {
                // 縦の方が大きくなろうとしているので、横を縦に合わせる
                int hFromW = Mathf.RoundToInt(newW / aspect);
                newH = hFromW;
            }

            // 片方のドラッグ方向に応じて、反対側の辺を固定位置に戻す
            if ((resizeDir & ResizeDir.Left) != 0)
                newX = resizeStartWindowRect.x + resizeStartWindowRect.width - newW;

            if ((resizeDir & ResizeDir.Top) != 0)
                newY = resizeStartWindowRect.y + resizeStartWindowRect.height - newH;
        }

        // --- 最小サイズを切らない ---
        if (newW < MinWindowSize)
        {
            if ((resizeDir & ResizeDir.Left) != 0)
                newX = resizeStartWindowRect.x + resizeStartWindowRect.width - MinWindowSize;
            newW = MinWindowSize;
        }
        if (newH < MinWindowSize)
        {
            if ((resizeDir & ResizeDir.Top) != 0)
                newY = resizeStartWindowRect.y + resizeStartWindowRect.height - MinWindowSize;
            newH = MinWindowSize;
        }

        // Approximately allows small float error, so 1.7777 and 1.77770001 still count as a fixed
        // ratio.
        bool fixedAspect = minAspect > 0 && Mathf.Approximately(minAspect, maxAspect);

        if (fixedAspect)
        {
            float r = minAspect;

            // どの方向にドラッグしているか
            bool dragH = (resizeDir & (ResizeDir.Top | ResizeDir.Bottom)) != 0; // 上下成分
            bool dragW = (resizeDir & (ResizeDir.Left | ResizeDir.Right)) != 0; // 左右成分

            if (dragH && !dragW)
            {
                // 上下ドラッグだけ → 高さ基準で幅を合わせる
                newW = Mathf.RoundToInt(newH * r);
            }
            else if (dragW && !dragH)
            {
                // 左右ドラッグだけ → 幅基準で高さを合わせる
                newH = Mathf.RoundToInt(newW / r);
            }
            else if (dragH && dragW)
            {
                // 対角線ドラッグ（角） → 小さい方を優先
                int hFromW = Mathf.RoundToInt(newH * r);
                int wFromH = Mathf.RoundToInt(newW / r);

                // 面積比較で小さくなる方を採用
                long areaFromH = (long)hFromW * newH;
                long areaFromW = (long)newW * wFromH;

                if (areaFromH < areaFromW)
                {
                    // 高さから幅を決める方が小さい
                    if ((resizeDir & ResizeDir.Left) != 0)
                        newX = resizeStartWindowRect.x + resizeStartWindowRect.width - hFromW;
                    newW = hFromW;
                }
                else
                {
                    // 幅から高さを決める方が小さい
                    if ((resizeDir & ResizeDir.Top) != 0)
                        newY = resizeStartWindowRect.y + resizeStartWindowRect.height - wFromH;
                    newH = wFromH;
                }
            }
        }
        else
        {
            // --- アスペクト比制約（min/max）---
            // 固定比じゃない場合は、従来どおり比率制限のみ行う

            if (minAspect > 0 && newW < newH * minAspect)
            {
                int adjustedW = Mathf.RoundToInt(newH * minAspect);
                if ((resizeDir & ResizeDir.Left) != 0)
                    newX = resizeStartWindowRect.x + resizeStartWindowRect.width - adjustedW;
                newW = adjustedW;
            }
            if (maxAspect > 0 && newW > newH * maxAspect)
            {
                int adjustedH = Mathf.RoundToInt(newW / maxAspect);
                if ((resizeDir & ResizeDir.Top) != 0)
                    newY = resizeStartWindowRect.y + resizeStartWindowRect.height - adjustedH;
                newH = adjustedH;
            }
        }


        // The window is moved and sized in one call; rounded corners are applied again afterward
        // on every frame.
        WindowsAPI.SetWindowRect(hwnd, newX, newY, newW, newH);

        if (cornerRadius > 0)
            WindowsAPI.SetRoundedCornersExact(hwnd, cornerRadius);
    }
    /// <summary>
    /// Clears the resize state and HoveredCorner and restores the arrow cursor before reporting the
    /// final size.
    /// </summary>
    void EndResize()
    {
        isResizing = false;
        resizeDir  = ResizeDir.None;

        HoveredCorner = -1;

        WindowsAPI.SetArrowCursor();

        if (WindowsAPI.TryGetClientSize(hwnd, out var size))
            OnResizeEnd?.Invoke(size.x, size.y);
    }

    void UpdateResizeCursor(ResizeDir dir)
    {
        WindowsAPI.SetResizeCursor(
            left:   (dir & ResizeDir.Left)   != 0,
            right:  (dir & ResizeDir.Right)  != 0,
            top:    (dir & ResizeDir.Top)    != 0,
            bottom: (dir & ResizeDir.Bottom) != 0
        );
    }

    /// <summary>
    /// Reads the OS key state directly instead of Unity input.
    /// </summary>
    static bool IsMouseButtonDown()
    {
        // 0x01 = VK_LBUTTON
        return WindowsAPI.IsVkDown(0x01);
    }

    static int DirToCorner(ResizeDir dir)
    {
        bool left   = (dir & ResizeDir.Left)   != 0;
        bool right  = (dir & ResizeDir.Right)  != 0;
        bool top    = (dir & ResizeDir.Top)    != 0;
        bool bottom = (dir & ResizeDir.Bottom) != 0;

        if (left  && top)    return 0; // TopLeft
        if (right && top)    return 1; // TopRight
        if (left  && bottom) return 2; // BottomLeft
        if (right && bottom) return 3; // BottomRight

        // Directions that are edges only, or None, give -1.
        return -1;
    }
}
